namespace Brisaza.Live2D.Cubism.Framework {
    /// <summary>
    /// Model fit mode.
    /// </summary>
    public enum FitMode {
        /// <summary>
        /// No fitting.
        /// </summary>
        None,

        /// <summary>
        /// Fit to width.
        /// </summary>
        FitWidth,

        /// <summary>
        /// Fit to height.
        /// </summary>
        FitHeight,

        /// <summary>
        /// Fit automatically.
        /// </summary>
        FitAuto
    }
}
