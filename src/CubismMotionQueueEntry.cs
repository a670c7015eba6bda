namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// One motion playing in a <see cref="CubismMotionQueueManager"/>.
/// </summary>
public class CubismMotionQueueEntry
{
    /// <summary>
    /// Starts an entry for the motion at the given time; it ends after the motion's own duration,
    /// or never while the motion has none.
    /// </summary>
    internal CubismMotionQueueEntry(ACubismMotion motion, float userTimeSeconds)
    {
        Motion = motion;
        StartTime = userTimeSeconds;
        EndTime = motion.Duration < 0f ? -1f : userTimeSeconds + motion.Duration;
    }

    /// <summary>
    /// The motion played.
    /// </summary>
    public ACubismMotion Motion { get; }

    /// <summary>
    /// Time in seconds at which the motion started.
    /// </summary>
    public float StartTime { get; }

    /// <summary>
    /// Time in seconds at which the motion ends; negative while it has no end.
    /// </summary>
    public float EndTime { get; private set; }

    /// <summary>
    /// Fades the motion out from the given time over the given seconds, unless it ends sooner.
    /// </summary>
    internal void StartFadeOut(float fadeOutSeconds, float userTimeSeconds)
    {
        var endTime = userTimeSeconds + fadeOutSeconds;
        if (EndTime < 0f || endTime < EndTime) EndTime = endTime;
    }
}
