namespace Brisaza.Live2D.Cubism.Framework {
	/// <summary>
	/// Data of the parameter of the input value of the physical operation.
	/// </summary>
	public struct CubismPhysicsInput {
		/// <summary>
		/// Parameter ID.
		/// </summary>
		public string? ParameterId;

		/// <summary>
		/// Index of the Cubism ID parameter.
		/// </summary>
		public int SourceParameterIndex;

		/// <summary>
		/// Weight.
		/// </summary>
		public float Weight;

		/// <summary>
		/// Category of the input value of the physical operation.
		/// </summary>
		public CubismPhysicsSource Type;

		/// <summary>
		/// Channel inversion setting.
		/// </summary>
		public bool Reflect;
	}
}
