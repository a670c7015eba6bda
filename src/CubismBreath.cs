/*
 * Adds a sine-shaped sway to chosen model parameters every frame. SetParameters stores the breath
 * settings. UpdateParameters advances an internal clock and, for each model parameter whose ID
 * matches a setting, adds Weight times (Offset + Peak·sin(2π·time/Cycle)) to the value the model
 * holds.
 */
using System;
using System.Collections.Generic;

namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// Creates organic breathing movements for specified model parameters using sine wave oscillation.
/// </summary>
public class CubismBreath
{
    private readonly List<BreathParameterData> _parameters = [];
    /// <summary>
    /// Seconds summed from every UpdateParameters call; it never resets, so the wave phase carries
    /// on across SetParameters calls.
    /// </summary>
    private float _currentTime;

    /// <summary>
    /// Configures the breath parameters by copying the provided list.
    /// </summary>
    /// <param name="parameters">List of parameters and their breathing configuration.</param>
    public void SetParameters(List<BreathParameterData> parameters)
    {
        // Clearing first makes a repeat call replace the settings instead of appending to them.
        _parameters.Clear();
        _parameters.AddRange(parameters);
    }

    /// <summary>
    /// Updates the breath parameters of the model using a sine wave calculation.
    /// This creates an organic up-and-down movement by adding a sine wave value to the parameter's default value.
    /// The calculation uses <see cref="BreathParameterData.Offset"/>, <see cref="BreathParameterData.Peak"/>,
    /// and <see cref="BreathParameterData.Cycle"/> to generate the wave, then multiplies it by
    /// <see cref="BreathParameterData.Weight"/> to control the effect strength.
    /// </summary>
    /// <param name="model">The Cubism model to be updated.</param>
    /// <param name="deltaTimeSeconds">Delta time in seconds.</param>
    public unsafe void UpdateParameters(CubismNativeModel model, float deltaTimeSeconds)
    {
        _currentTime += deltaTimeSeconds;
        var paramIds = model.GetParameterIds();
        var paramValues = model.GetParameterValues();

        for (var i = 0; i < model.ParameterCount; i++)
        {
            var paramId = CubismNativeModel.ReadStringFromPtrArray(paramIds, i);
            foreach (var breathParams in _parameters)
            {
                if (breathParams.ParameterId != paramId)
                {
                    continue;
                }

                // Dividing by Cycle makes one full wave last Cycle seconds. Example: Offset 0,
                // Peak 0.5, Cycle 3.2 and Weight 0.5 at 0.8 seconds give sin(π/2) = 1, so 0.25 is
                // added.
                var t = _currentTime * MathF.Tau;
                var sinValue = breathParams.Offset + (breathParams.Peak * MathF.Sin(t / breathParams.Cycle));
                // Apply the weighted sine wave value to the parameter
                var paramValue = paramValues + i;
                *paramValue += breathParams.Weight * sinValue;
                // Only the first setting with a matching ID is applied; later duplicates are
                // ignored.
                break;
            }
        }
    }
}
