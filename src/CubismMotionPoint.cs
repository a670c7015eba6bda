namespace Brisaza.Live2D.Cubism.Framework {
    /// <summary>
    /// Individual motion point (keyframe).
    /// </summary>
    public struct CubismMotionPoint {
        /// <summary>
        /// Point time.
        /// </summary>
        public float Time;

        /// <summary>
        /// Point value.
        /// </summary>
        public float Value;
    }
}
