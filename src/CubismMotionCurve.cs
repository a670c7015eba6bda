namespace Brisaza.Live2D.Cubism.Framework {
    /// <summary>
    /// Curve data.
    /// </summary>
    public struct CubismMotionCurve {

        /// <summary>
        /// Type of transformation this curve applies to.
        /// </summary>
        public CubismMotionCurveTarget Type;

        /// <summary>
        /// Literal ID into the paramaters array.
        /// </summary>
        public string? Id;

        /// <summary>
        /// Amount of segments.
        /// </summary>
        public int SegmentCount;

        /// <summary>
        /// Index into the segments array.
        /// </summary>
        public int BaseSegmentIndex;

        /// <summary>
        /// <strong>V3 only</strong>
        /// Fade in time.
        /// </summary>
        public float FadeInTime;

        /// <summary>
        /// <strong>V3 only</strong>
        /// Fade out time.
        /// </summary>
        public float FadeOutTime;
    }
}
