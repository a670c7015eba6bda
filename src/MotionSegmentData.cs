namespace Brisaza.Live2D.Cubism.Framework {
    /// <summary>
    /// Motion segment data.
    /// </summary>
    internal struct MotionSegmentData {

        /// <summary>
        /// Point index in the point array.
        /// </summary>
        public int BasePointIndex;

        /// <summary>
        /// Segment type.
        /// </summary>
        public CubismMotionSegmentType SegmentType;
    }
}
