/*
 * Stateless float helpers for curves and angles. They cover sine easing clamped to [0, 1], where
 * GetEasingSine(0.25) is about 0.146, conversion between degrees and radians, the signed angle
 * between two vectors, and three ways to sample a curve segment. LinearEvaluation and
 * BezierEvaluate turn a time into a fraction of the segment's span before weighting the values.
 * BezierEvaluateBinarySearch instead searches for the curve parameter whose time component reaches
 * the target, and CardanoAlgorithmForBezier solves a cubic in closed form. None keep state, so
 * calls can happen in any order.
 */
using System;

namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// Collection of mathematical utilities for Cubism renderer operations.
/// </summary>
public static class CubismMath
{
    /// <summary>
    /// Sine easing in/out: slow start, accelerate in middle, and slow down at the end.
    /// </summary>
    /// <param name="t">Input value (0 ~ 1)</param>
    /// <returns>Easing result (0 ~ 1)</returns>
    public static float GetEasingSine(float t)
        => t switch
        {
            < 0.0f => 0.0f,
            > 1.0f => 1.0f,
            _ => 0.5f - (0.5f * MathF.Cos(MathF.PI * t)),
        };

    /// <summary>
    /// Converts degrees to radians.
    /// </summary>
    /// <param name="degrees">Value in degrees</param>
    /// <returns>Value in radians</returns>
    public static float DegreesToRadian(float degrees)
        => degrees * (MathF.PI / 180.0f);

    /// <summary>
    /// Converts radians to degrees.
    /// </summary>
    /// <param name="radian">Value in radians</param>
    /// <returns>Value in degrees</returns>
    public static float RadianToDegrees(float radian)
        => radian * (180.0f / MathF.PI);

    /// <summary>
    /// Calculates the angle of the direction vector on a two-dimensional plane (-π ~ π).
    /// </summary>
    /// <param name="fromX">Origin x value</param>
    /// <param name="fromY">Origin y value</param>
    /// <param name="toX">Destination x value</param>
    /// <param name="toY">Destination y value</param>
    /// <returns>Angle in radians (-π ~ π)</returns>
    public static float DirectionToRadian(float fromX, float fromY, float toX, float toY)
    {
        // q1 is the dot product and q2 the cross product of the two vectors, so Atan2 yields the
        // signed turn from the first to the second and vector lengths cancel. Example: from (1, 0)
        // to (0, 1) gives π/2.
        var q1 = (fromX * toX) + (fromY * toY);
        var q2 = (fromX * toY) - (fromY * toX);
        return MathF.Atan2(q2, q1);
    }

    /// <summary>
    /// Converts radians to direction vector.
    /// </summary>
    /// <param name="radian">Angle in radians</param>
    /// <param name="x">Output x value</param>
    /// <param name="y">Output y value</param>
    public static void RadianToDirection(float radian, out float x, out float y)
    {
        // Sine goes to x and cosine to y, so angle 0 yields (0, 1) and π/2 yields (1, 0).
        x = MathF.Sin(radian);
        y = MathF.Cos(radian);
    }

    /// <summary>
    /// Calculates linear interpolation of a value F (0 ≤ F ≤ 1) from position 1 (v1) to position 2 (v2).
    /// </summary>
    /// <param name="startValue">Start value</param>
    /// <param name="endValue">End value</param>
    /// <param name="time">Interpolation factor (0 ~ 1)</param>
    /// <returns>Interpolated value</returns>
    public static float LinearEvaluation(float startValue, float endValue, float time)
        => startValue + ((endValue - startValue) * time);

    /// <summary>
    /// Calculates linear interpolation using motion points.
    /// </summary>
    /// <param name="p0">Point 0</param>
    /// <param name="p1">Point 1</param>
    /// <param name="time">Time (0-1)</param>
    /// <returns>Interpolated value</returns>
    public static float LinearEvaluation(ref CubismMotionPoint p0, ref CubismMotionPoint p1, float time)
    {
        // Rescales time to the fraction of the way from p0.Time to p1.Time. Example: p0 (1, 10),
        // p1 (3, 20) and time 2 give t 0.5 and the value 15. The two times must differ, and a time
        // outside them extrapolates.
        var t = (time - p0.Time) / (p1.Time - p0.Time);
        return p0.Value + ((p1.Value - p0.Value) * t);
    }

    /// <summary>
    /// Calculates Bezier curve interpolation using cubic equation.
    /// </summary>
    /// <param name="cp0Time">Control point 0: time</param>
    /// <param name="cp0Value">Control point 0: value</param>
    /// <param name="cp1Time">Control point 1: time</param>
    /// <param name="cp1Value">Control point 1: value</param>
    /// <param name="cp2Time">Control point 2: time</param>
    /// <param name="cp2Value">Control point 2: value</param>
    /// <param name="cp3Time">Control point 3: time</param>
    /// <param name="cp3Value">Control point 3: value</param>
    /// <param name="time">Interpolation factor (0 ~ 1)</param>
    /// <returns>Evaluation result</returns>
    public static float BezierEvaluate(
        float cp0Time, float cp0Value,
        float cp1Time, float cp1Value,
        float cp2Time, float cp2Value,
        float cp3Time, float cp3Value,
        float time)
    {
        // Only the end control times set the span, and t is not clamped. cp1Time and cp2Time do
        // not enter the result.
        var t = (time - cp0Time) / (cp3Time - cp0Time);

        var oneMinusT = 1.0f - t;
        var t2 = t * t;
        var oneMinusT2 = oneMinusT * oneMinusT;

        // Cubic Bernstein weights on the four values; at t 0.5 they are 0.125, 0.375, 0.375 and
        // 0.125.
        return (oneMinusT2 * oneMinusT * cp0Value) +
               (3.0f * oneMinusT2 * t * cp1Value) +
               (3.0f * oneMinusT * t2 * cp2Value) +
               (t2 * t * cp3Value);
    }

    /// <summary>
    /// Solves cubic equation using Cardano's algorithm.
    /// </summary>
    /// <param name="cp0Time">Control point 0: time</param>
    /// <param name="cp1Time">Control point 1: time</param>
    /// <param name="cp2Time">Control point 2: time</param>
    /// <param name="cp3Time">Control point 3: time</param>
    /// <param name="targetTime">Target time</param>
    /// <returns>Solution of the cubic equation</returns>
    public static float CardanoAlgorithmForBezier(
        float cp0Time, float cp1Time,
        float cp2Time, float cp3Time,
        float targetTime)
    {
        const float epsilon = 1e-7f;

        // a is the gap from the target to cp0Time and b, c and d are successive gaps between control
        // times, so the curve's time minus the target is the cubic below in the curve parameter.
        var a = cp0Time - targetTime;
        var b = cp1Time - cp0Time;
        var c = cp2Time - cp1Time;
        var d = cp3Time - cp2Time;

        // Polynomial coefficients
        var cubic = b - (2.0f * c) + d;
        var quadratic = 3.0f * (c - b);
        var linear = 3.0f * b;
        var constant = a;

        // Evenly spaced control times leave no cubic term, and one under a thousandth of the span
        // would blow up the normalized coefficients. The curve is then solved as a quadratic, in a
        // form that holds when that term is zero too, for the root whose slope is positive, as the
        // time rises along the curve.
        if (MathF.Abs(cubic) < 1e-3f * (cp3Time - cp0Time))
        {
            return -2.0f * constant / (linear + MathF.Sqrt((linear * linear) - (4.0f * quadratic * constant)));
        }

        // Normalized coefficients
        var ca = 1.0f;
        var cb = quadratic / cubic;
        var cc = linear / cubic;
        var cd = constant / cubic;

        // After dividing through by ca, r and q are the usual depressed-cubic terms. The sign of
        // r² − q³ picks between the three-real-root branch and the one-root branch.
        var r = ((-2.0f * cb * cb * cb) + (9.0f * ca * cb * cc) - (27.0f * ca * ca * cd)) / (54.0f * ca * ca * ca);
        var q = ((cb * cb) - (3.0f * ca * cc)) / (9.0f * ca * ca);
        var q3 = q * q * q;
        var discriminant = (r * r) - q3;

        // Near-zero discriminants are snapped to zero so rounding cannot push a repeated-root case
        // into the trigonometric branch.
        if (MathF.Abs(discriminant) < epsilon)
        {
            discriminant = 0.0f;
        }

        // Of three real roots, the one inside [0, 1] is the curve parameter: it lies nearest 0.5.
        if (discriminant < 0.0f)
        {
            // Three real roots
            var theta = MathF.Acos(r / MathF.Sqrt(q3));
            var sqrtQ = MathF.Sqrt(q);
            var best = 0.0f;
            for (var k = 0; k < 3; k++)
            {
                var root = (2.0f * sqrtQ * MathF.Cos((theta - (2.0f * MathF.PI * k)) / 3.0f)) - (cb / (3.0f * ca));
                if (k == 0 || MathF.Abs(root - 0.5f) < MathF.Abs(best - 0.5f)) best = root;
            }
            return best;
        }

        // s is the signed cube root of r ± √D, with √D taking the sign of r so that nothing
        // cancels, and t = q / s is the other one. The result is s + t shifted by cb/(3ca).
        var sqrtDiscriminant = MathF.Sqrt(discriminant);
        var s = MathF.Cbrt(r + MathF.CopySign(sqrtDiscriminant, r));
        var t = s == 0.0f ? 0.0f : q / s;

        return s + t - (cb / (3.0f * ca));
    }

    /// <summary>
    /// Evaluates Bezier curve using binary search method (more stable than Cardano's algorithm).
    /// </summary>
    public static float BezierEvaluateBinarySearch(
        float cp0Time, float cp1Time, float cp2Time, float cp3Time,
        float cp0Value, float cp1Value, float cp2Value, float cp3Value,
        float targetTime)
    {
        // Each pass halves the range, so 20 passes narrow it to about 2⁻²⁰, roughly 9.5e-7, of the
        // unit interval.
        const int maxIterations = 20; // Maximum search iterations
        const float tolerance = 0.00001f; // Required precision

        // Search range
        var left = 0.0f;
        // The search runs over the curve parameter in [0, 1]. It relies on the time component
        // rising with that parameter, as it does when the control times increase.
        var right = 1.0f;

        // Iterative search
        for (var i = 0; i < maxIterations; ++i)
        {
            // Evaluate Bezier curve (0~1) at midpoint of left and right
            var mid = (left + right) * 0.5f;

            // Calculate X value (time direction) using de Casteljau algorithm
            var oneMinusTMid = 1.0f - mid;
            var tMid2 = mid * mid;
            var oneMinusTMid2 = oneMinusTMid * oneMinusTMid;

            // Calculate X coordinate at time point mid
            var timeEvalValue =
                (oneMinusTMid2 * oneMinusTMid * cp0Time) +
                (3.0f * oneMinusTMid2 * mid * cp1Time) +
                (3.0f * oneMinusTMid * tMid2 * cp2Time) +
                (mid * tMid2 * cp3Time);

            // Determine if we're close enough to target time
            var timeDiff = timeEvalValue - targetTime;

            // The tolerance is in time units. On a hit, the same parameter weights the value
            // control points.
            if (Math.Abs(timeDiff) < tolerance)
            {
                // Found an approximate solution, calculate our Y (value) and return

                // Calculate Y value (value) at t using de Casteljau algorithm
                return (oneMinusTMid2 * oneMinusTMid * cp0Value) +
                       (3.0f * oneMinusTMid2 * mid * cp1Value) +
                       (3.0f * oneMinusTMid * tMid2 * cp2Value) +
                       (mid * tMid2 * cp3Value);
            }

            // Update the search range based on comparison
            if (timeEvalValue < targetTime)
            {
                // The evaluated time is still below the target, so the answer lies in the upper
                // half.
                left = mid;
            }
            else
            {
                right = mid;
            }
        }

        // Fall back to the last interpolated value if no exact hit is found

        // Find the final mid value and calculate the value at that point
        var finalMid = (left + right) * 0.5f;
        // If no midpoint came within tolerance, the center of the final range is used. A target
        // beyond the curve's time range drives this toward 0 or 1, returning close to cp0Value or
        // cp3Value.
        var oneMinusT = 1.0f - finalMid;
        var tMid2Final = finalMid * finalMid;
        var oneMinusT2 = oneMinusT * oneMinusT;

        // Calculate and return the interpolated value
        return (oneMinusT2 * oneMinusT * cp0Value) +
               (3.0f * oneMinusT2 * finalMid * cp1Value) +
               (3.0f * oneMinusT * tMid2Final * cp2Value) +
               (finalMid * tMid2Final * cp3Value);
    }
}
