namespace Brisaza.Live2D.Cubism.Framework {
	/// <summary>
	/// Parameter that has a sinusoidal echo.
	/// </summary>
	public struct BreathParameterData {
		/// <summary>
		/// Parameter ID.
		/// </summary>
		public string ParameterId;

		/// <summary>
		/// Offset of the sinusoidal.
		/// </summary>
		public float Offset;

		/// <summary>
		/// Peak of the sinusoidal.
		/// </summary>
		public float Peak;

		/// <summary>
		/// Cycle of the sinusoidal.
		/// </summary>
		public float Cycle;

		/// <summary>
		/// Weight of the sinusoidal.
		/// </summary>
		public float Weight;
	}
}
