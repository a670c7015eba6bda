namespace Brisaza.Live2D.Cubism.Framework
{
    /// <summary>
    /// Segment calculation function.
    /// </summary>
    public delegate float MotionSegmentFunction(float[] segments, int baseIndex, float time);
}
