namespace Brisaza.Live2D.Cubism.Framework {
    /// <summary>
    /// Motion curve target.
    /// </summary>
	public enum CubismMotionCurveTarget {
		/// <summary>
		/// Do something on model.
		/// </summary>
		Model,

		/// <summary>
		/// Do something on Parameter.
		/// </summary>
		Parameter,

		/// <summary>
		/// Do something on PartOpacities.
		/// </summary>
		PartOpacity
	}
}
