/*
 * The base of every motion the queue plays. UpdateParameters turns a queue entry's times into a
 * weight: a sine-eased fade-in over FadeInSeconds from the entry's start, times a sine-eased
 * fade-out over FadeOutSeconds up to the entry's end (none while the entry has no end), and hands
 * it to DoUpdateParameters. A fade time of 0 or less means no fade on that side.
 */
namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// A motion that a <see cref="CubismMotionQueueManager"/> can play on a model.
/// </summary>
public abstract class ACubismMotion
{
    /// <summary>
    /// Fade-in time in seconds.
    /// </summary>
    protected float _fadeInSeconds;

    /// <summary>
    /// Fade-out time in seconds.
    /// </summary>
    protected float _fadeOutSeconds;

    /// <summary>
    /// Fade-in time in seconds.
    /// </summary>
    public float FadeInSeconds
    {
        get => _fadeInSeconds;
        set => _fadeInSeconds = value;
    }

    /// <summary>
    /// Fade-out time in seconds.
    /// </summary>
    public float FadeOutSeconds
    {
        get => _fadeOutSeconds;
        set => _fadeOutSeconds = value;
    }

    /// <summary>
    /// Seconds the motion plays on its own before it ends; negative when it has no end of its own
    /// (an expression, a looping motion).
    /// </summary>
    internal virtual float Duration => -1f;

    /// <summary>
    /// Applies the motion for the entry at the given time with the entry's fade weight.
    /// </summary>
    internal void UpdateParameters(CubismNativeModel model, CubismMotionQueueEntry entry, float userTimeSeconds)
        => DoUpdateParameters(model, userTimeSeconds, Fade(entry, userTimeSeconds, _fadeInSeconds, _fadeOutSeconds), entry);

    /// <summary>
    /// Fade weight of the entry at the given time for the given fade-in and fade-out times.
    /// </summary>
    /// <param name="entry">The playing entry.</param>
    /// <param name="userTimeSeconds">Current time in seconds.</param>
    /// <param name="fadeInSeconds">Fade-in time from the entry's start.</param>
    /// <param name="fadeOutSeconds">Fade-out time up to the entry's end.</param>
    /// <returns>The weight, 0 to 1.</returns>
    protected static float Fade(CubismMotionQueueEntry entry, float userTimeSeconds, float fadeInSeconds, float fadeOutSeconds)
    {
        var fadeIn = fadeInSeconds <= 0f
            ? 1f
            : CubismMath.GetEasingSine((userTimeSeconds - entry.StartTime) / fadeInSeconds);
        var fadeOut = fadeOutSeconds <= 0f || entry.EndTime < 0f
            ? 1f
            : CubismMath.GetEasingSine((entry.EndTime - userTimeSeconds) / fadeOutSeconds);
        return fadeIn * fadeOut;
    }

    /// <summary>
    /// Applies the motion to the model's parameters.
    /// </summary>
    /// <param name="model">The Cubism model to be updated.</param>
    /// <param name="userTimeSeconds">Current time in seconds.</param>
    /// <param name="weight">Fade weight of the motion.</param>
    /// <param name="entry">Motion queue entry.</param>
    public abstract void DoUpdateParameters(CubismNativeModel model, float userTimeSeconds, float weight,
        CubismMotionQueueEntry entry);
}
