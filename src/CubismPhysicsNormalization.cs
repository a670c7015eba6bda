namespace Brisaza.Live2D.Cubism.Framework {
	/// <summary>
	/// Normalization information.
	/// </summary>
	public struct CubismPhysicsNormalization {
		/// <summary>
		/// Minimum value.
		/// </summary>
		public float Minimum;

		/// <summary>
		/// Maximum value.
		/// </summary>
		public float Maximum;

		/// <summary>
		/// Default value.
		/// </summary>
		public float Default;
	}
}
