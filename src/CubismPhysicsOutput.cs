namespace Brisaza.Live2D.Cubism.Framework {
	/// <summary>
	/// Parameter data of the output value of the physical operation.
	/// </summary>
	public struct CubismPhysicsOutput {
		/// <summary>
		/// Parameter ID.
		/// </summary>
		public string? ParameterId;

		/// <summary>
		/// Cubism ID parameter index.
		/// </summary>
		public int DestinationParameterIndex;

		/// <summary>
		/// Vertex index.
		/// </summary>
		public int VertexIndex;

		/// <summary>
		/// Translation interlocking scale value.
		/// </summary>
		public float TranslationScaleX;

		/// <summary>
		/// Translation interlocking scale value.
		/// </summary>
		public float TranslationScaleY;

		/// <summary>
		/// Rotation interlocking scale value.
		/// </summary>
		public float AngleScale;

		/// <summary>
		/// Weight.
		/// </summary>
		public float Weight;

		/// <summary>
		/// Type of output value.
		/// </summary>
		public CubismPhysicsSource Type;

		/// <summary>
        /// Reverse of output value.
		/// </summary>
		public bool Reflect;

		/// <summary>
		/// Value below the minimum value.
		/// </summary>
		public float ValueBelowMinimum;

		/// <summary>
		/// Value exceeds the maximum value.
		/// </summary>
		public float ValueExceededMaximum;
	}
}
