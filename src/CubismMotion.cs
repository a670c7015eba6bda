/*
 * Reads a motion3.json once into curves, segments and a flat list of point times and values, and
 * applies it at the motion's own time, the seconds since its queue entry started, wrapped by the
 * duration when it loops. Each curve is evaluated in the segment whose end point lies after that
 * time; past its last segment it holds the last point's value. Parameter curves and the EyeBlink
 * and LipSync Model curves move each parameter from its current value toward the curve by the
 * weight, the curve's own fades replacing the motion's where it has them; PartOpacity curves set
 * the part's opacity. Ids the model lacks are skipped.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// A motion read from a motion3.json file.
/// </summary>
public class CubismMotion : ACubismMotion
{
    /// <summary>
    /// Fade time in seconds when the file gives none.
    /// </summary>
    private const float DefaultFadeTime = 1.0f;

    private readonly float _duration;
    private readonly bool _loop;
    private readonly bool _areBeziersRestricted;
    private readonly List<CubismMotionCurve> _curves = [];
    private readonly List<MotionSegmentData> _segments = [];

    /// <summary>
    /// Point times and values in pairs; a segment's BasePointIndex is the index of its first
    /// point's time.
    /// </summary>
    private readonly float[] _points;

    private IList<string> _eyeBlinkIds = [];
    private IList<string> _lipSyncIds = [];

    /// <summary>
    /// Evaluators by segment type; Bezier is the restricted form.
    /// </summary>
    private static readonly MotionSegmentFunction[] Evaluators = [Linear, Bezier, Stepped, InverseStepped];

    /// <summary>
    /// Creates a motion from motion3.json bytes.
    /// </summary>
    /// <param name="motion3Json">The motion3.json file contents.</param>
    public CubismMotion(byte[] motion3Json)
    {
        using var doc = JsonDocument.Parse(motion3Json);
        var root = doc.RootElement;
        var meta = root.GetProperty("Meta");
        _duration = meta.GetProperty("Duration").GetSingle();
        _loop = meta.TryGetProperty("Loop", out var loop) && loop.GetBoolean();
        _areBeziersRestricted = meta.TryGetProperty("AreBeziersRestricted", out var restricted) && restricted.GetBoolean();
        _fadeInSeconds = meta.TryGetProperty("FadeInTime", out var fadeIn) ? fadeIn.GetSingle() : DefaultFadeTime;
        _fadeOutSeconds = meta.TryGetProperty("FadeOutTime", out var fadeOut) ? fadeOut.GetSingle() : DefaultFadeTime;

        var points = new List<float>();
        foreach (var curve in root.GetProperty("Curves").EnumerateArray())
        {
            var numbers = new List<float>();
            foreach (var number in curve.GetProperty("Segments").EnumerateArray())
            {
                numbers.Add(number.GetSingle());
            }

            // A lone point holds its value: it is read as a stepped segment to itself.
            if (numbers.Count == 2) numbers.AddRange([2, numbers[0], numbers[1]]);

            var baseSegment = _segments.Count;
            var point = points.Count;
            points.Add(numbers[0]);
            points.Add(numbers[1]);
            for (var i = 2; i < numbers.Count;)
            {
                var type = (CubismMotionSegmentType)(int)numbers[i];
                var count = type == CubismMotionSegmentType.Bezier ? 6 : 2;
                _segments.Add(new MotionSegmentData { BasePointIndex = point, SegmentType = type });
                points.AddRange(numbers.GetRange(i + 1, count));
                point += count;
                i += count + 1;
            }

            _curves.Add(new CubismMotionCurve
            {
                Type = curve.GetProperty("Target").GetString() switch
                {
                    "Parameter" => CubismMotionCurveTarget.Parameter,
                    "PartOpacity" => CubismMotionCurveTarget.PartOpacity,
                    _ => CubismMotionCurveTarget.Model
                },
                Id = curve.GetProperty("Id").GetString(),
                BaseSegmentIndex = baseSegment,
                SegmentCount = _segments.Count - baseSegment,
                // Negative: the curve has no fade of its own and takes the motion's.
                FadeInTime = curve.TryGetProperty("FadeInTime", out var curveIn) ? curveIn.GetSingle() : -1f,
                FadeOutTime = curve.TryGetProperty("FadeOutTime", out var curveOut) ? curveOut.GetSingle() : -1f
            });
        }

        _points = points.ToArray();
    }

    /// <inheritdoc />
    internal override float Duration => _loop ? -1f : _duration;

    /// <summary>
    /// Sets the parameters that the EyeBlink and LipSync Model curves drive.
    /// </summary>
    /// <param name="eyeBlinkIds">The model's EyeBlink parameter ids.</param>
    /// <param name="lipSyncIds">The model's LipSync parameter ids.</param>
    public void SetEffectIds(IList<string> eyeBlinkIds, IList<string> lipSyncIds)
    {
        _eyeBlinkIds = eyeBlinkIds;
        _lipSyncIds = lipSyncIds;
    }

    /// <summary>
    /// Applies every curve at the motion's own time.
    /// </summary>
    /// <param name="model">The Cubism model to be updated.</param>
    /// <param name="userTimeSeconds">Current time in seconds.</param>
    /// <param name="weight">Fade weight of the motion.</param>
    /// <param name="entry">Motion queue entry.</param>
    public override unsafe void DoUpdateParameters(CubismNativeModel model, float userTimeSeconds, float weight,
        CubismMotionQueueEntry entry)
    {
        var time = userTimeSeconds - entry.StartTime;
        if (_loop && _duration > 0f)
        {
            time %= _duration;
        }

        var values = model.GetParameterValues();
        var opacities = model.GetPartOpacities();
        foreach (var curve in _curves)
        {
            var value = Evaluate(curve, time);
            if (curve.Type == CubismMotionCurveTarget.PartOpacity)
            {
                var part = IndexOf(model.GetPartIds(), model.GetPartCount(), curve.Id);
                if (part >= 0) opacities[part] = value;
                continue;
            }

            var curveWeight = curve.FadeInTime < 0f && curve.FadeOutTime < 0f
                ? weight
                : Fade(entry, userTimeSeconds,
                    curve.FadeInTime < 0f ? _fadeInSeconds : curve.FadeInTime,
                    curve.FadeOutTime < 0f ? _fadeOutSeconds : curve.FadeOutTime);
            IList<string> ids = curve.Type == CubismMotionCurveTarget.Parameter ? [curve.Id]
                : curve.Id == "EyeBlink" ? _eyeBlinkIds
                : curve.Id == "LipSync" ? _lipSyncIds
                : [];
            foreach (var id in ids)
            {
                var index = IndexOf(model.GetParameterIds(), model.ParameterCount, id);
                if (index >= 0) values[index] += (value - values[index]) * curveWeight;
            }
        }
    }

    /// <summary>
    /// The curve's value at the given time.
    /// </summary>
    private float Evaluate(CubismMotionCurve curve, float time)
    {
        var value = 0f;
        for (var i = curve.BaseSegmentIndex; i < curve.BaseSegmentIndex + curve.SegmentCount; i++)
        {
            var segment = _segments[i];
            var end = segment.BasePointIndex + (segment.SegmentType == CubismMotionSegmentType.Bezier ? 6 : 2);
            if (time < _points[end])
            {
                var evaluate = segment.SegmentType == CubismMotionSegmentType.Bezier && !_areBeziersRestricted
                    ? BezierSearched
                    : Evaluators[(int)segment.SegmentType];
                return evaluate(_points, segment.BasePointIndex, time);
            }

            value = _points[end + 1];
        }

        return value;
    }

    private static float Linear(float[] p, int i, float time)
    {
        var p0 = new CubismMotionPoint { Time = p[i], Value = p[i + 1] };
        var p1 = new CubismMotionPoint { Time = p[i + 2], Value = p[i + 3] };
        return CubismMath.LinearEvaluation(ref p0, ref p1, time);
    }

    private static float Bezier(float[] p, int i, float time)
        => CubismMath.BezierEvaluate(p[i], p[i + 1], p[i + 2], p[i + 3], p[i + 4], p[i + 5], p[i + 6], p[i + 7], time);

    private static float BezierSearched(float[] p, int i, float time)
        => CubismMath.BezierEvaluateBinarySearch(p[i], p[i + 2], p[i + 4], p[i + 6], p[i + 1], p[i + 3], p[i + 5], p[i + 7], time);

    // Stepped holds the first point's value up to the end point; inverse stepped takes the end
    // point's value from the start.
    private static float Stepped(float[] p, int i, float time) => p[i + 1];

    private static float InverseStepped(float[] p, int i, float time) => p[i + 3];

    /// <summary>
    /// Index of the id in the model's id array, or -1.
    /// </summary>
    private static int IndexOf(nint ids, int count, string id)
    {
        for (var i = 0; i < count; i++)
        {
            if (CubismNativeModel.ReadStringFromPtrArray(ids, i) == id) return i;
        }

        return -1;
    }
}
