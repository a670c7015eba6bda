/*
 * Runs a blink as a small state machine driven by summed frame time. Each UpdateParameters call
 * advances the clock and writes one openness value, 1 for open and 0 for closed, to every model
 * parameter whose ID was passed to SetParameterIds. The value is written over the old one, not
 * added. Once the current phase's time is up, it moves on: wait, close, hold closed, open, then
 * wait again for a random gap.
 */
using System;
using System.Collections.Generic;

namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// Automatically triggers eye blinking animations on a model at regular intervals.
/// </summary>
public class CubismEyeBlink
{
    private enum EyeState
    {
        /// <summary>
        /// Starting state.
        /// </summary>
        First,

        /// <summary>
        /// Waiting between blinks.
        /// </summary>
        Interval,

        /// <summary>
        /// Eyes are closing.
        /// </summary>
        Closing,

        /// <summary>
        /// Eyes are closed.
        /// </summary>
        Closed,

        /// <summary>
        /// Eyes are opening.
        /// </summary>
        Opening,
    }

    private EyeState _state = EyeState.First;
    private float _nextBlinkTime;
    private float _stateStartTime;
    private readonly List<string> _parameterIds = [];
    /// <summary>
    /// Clock built from the deltas; _nextBlinkTime and _stateStartTime are both measured on it.
    /// </summary>
    private float _userTimeSeconds;

    /// <summary>
    /// Average interval between blinks in seconds (default 4 seconds).
    /// </summary>
    public float BlinkIntervalSeconds { get; set; } = 4.0f;

    /// <summary>
    /// Closing time in seconds (default 0.1 seconds).
    /// </summary>
    public float ClosingSeconds { get; set; } = 0.1f;

    /// <summary>
    /// Closed time in seconds (default 0.05 seconds).
    /// </summary>
    public float ClosedSeconds { get; set; } = 0.05f;

    /// <summary>
    /// Opening time in seconds (default 0.15 seconds).
    /// </summary>
    public float OpeningSeconds { get; set; } = 0.15f;

    /// <summary>
    /// Parameter IDs that should be affected by the eye blink.
    /// </summary>
    public void SetParameterIds(IEnumerable<string> ids)
    {
        _parameterIds.Clear();
        _parameterIds.AddRange(ids);
    }

    /// <summary>
    /// Updates the eye blink state and applies it to the model.
    /// </summary>
    /// <param name="model">The model to update.</param>
    /// <param name="deltaTimeSeconds">Delta time in seconds.</param>
    public void UpdateParameters(CubismNativeModel model, float deltaTimeSeconds)
    {
        _userTimeSeconds += deltaTimeSeconds;

        switch (_state)
        {
            case EyeState.First:
                _state = EyeState.Interval;
                // The first call only schedules the first blink and writes no values. The gap is a
                // random fraction of 2·BlinkIntervalSeconds − 1, so with the default 4 seconds it
                // falls in [0, 7).
                _nextBlinkTime = _userTimeSeconds + (Random.Shared.NextSingle() * ((2f * BlinkIntervalSeconds) - 1f));
                break;

            case EyeState.Interval:
                // Eyes are rewritten fully open on every frame of the wait.
                SetParameterValues(model, 1f);
                if (_userTimeSeconds >= _nextBlinkTime)
                {
                    _state = EyeState.Closing;
                    _stateStartTime = _userTimeSeconds;
                }

                break;

            case EyeState.Closing:
                var closingElapsed = _userTimeSeconds - _stateStartTime;
                // Openness falls linearly: with ClosingSeconds 0.1, it is 0.5 after 0.05 seconds.
                var closingValue = 1f - Math.Clamp(closingElapsed / ClosingSeconds, 0f, 1f);
                SetParameterValues(model, closingValue);
                // The next phase starts at the current clock value, so time past the threshold in
                // this frame is not carried into it.
                if (closingElapsed >= ClosingSeconds)
                {
                    _state = EyeState.Closed;
                    _stateStartTime = _userTimeSeconds;
                }

                break;

            case EyeState.Closed:
                // Held at 0 for ClosedSeconds, the default being 0.05.
                SetParameterValues(model, 0f);
                if (_userTimeSeconds - _stateStartTime >= ClosedSeconds)
                {
                    _state = EyeState.Opening;
                    _stateStartTime = _userTimeSeconds;
                }

                break;

            case EyeState.Opening:
                var openingElapsed = _userTimeSeconds - _stateStartTime;
                // Openness rises linearly: with OpeningSeconds 0.15, it is 0.5 after 0.075
                // seconds.
                var openingValue = Math.Clamp(openingElapsed / OpeningSeconds, 0f, 1f);
                SetParameterValues(model, openingValue);
                if (openingElapsed >= OpeningSeconds)
                {
                    _state = EyeState.Interval;
                    // Same gap formula as the first schedule, counted from the end of the opening.
                    _nextBlinkTime = _userTimeSeconds + (Random.Shared.NextSingle() * ((2f * BlinkIntervalSeconds) - 1f));
                }

                break;
        }
    }

    /// <summary>
    /// Sets the value of the blink parameters.
    /// </summary>
    /// <param name="model">The model to update.</param>
    /// <param name="value">Value to set for the blink (0 = closed, 1 = open).</param>
    private unsafe void SetParameterValues(CubismNativeModel model, float value)
    {
        var paramIds = model.GetParameterIds();
        var paramValues = model.GetParameterValues();

        for (var i = 0; i < model.ParameterCount; ++i)
        {
            var paramId = CubismNativeModel.ReadStringFromPtrArray(paramIds, i);
            // Each model parameter is matched by exact ID against the list; listed IDs the model
            // lacks have no effect.
            if (_parameterIds.Contains(paramId))
            {
                paramValues[i] = value;
            }
        }
    }
}
