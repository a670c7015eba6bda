namespace Brisaza.Live2D.Cubism.Framework {
    /// <summary>
    /// Motion segment type.
    /// </summary>
    public enum CubismMotionSegmentType {
        /// <summary>
        /// Linear interpolation.
        /// </summary>
        Linear,

        /// <summary>
        /// Beziér interpolation.
        /// </summary>
        Bezier,

        /// <summary>
        /// Stepped interpolation, jump is on the first value.
        /// </summary>
        Stepped,

        /// <summary>
        /// Inverse stepped interpolation, jump is on the second value.
        /// </summary>
        InverseStepped
    }
}
