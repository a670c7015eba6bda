namespace Brisaza.Live2D.Cubism.Framework {
	/// <summary>
	/// Physical operation type.
	/// </summary>
	public enum CubismPhysicsSource {
		/// <summary>
		/// X-axis position of the parameter.
		/// </summary>
		X,

		/// <summary>
		/// Y-axis position of the parameter.
		/// </summary>
		Y,

		/// <summary>
		/// Angle of the parameter.
		/// </summary>
		Angle
	}
}
