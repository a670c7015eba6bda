namespace Brisaza.Live2D.Cubism.Framework {
	/// <summary>
	/// Expression parameter.
	/// </summary>
	public struct ExpressionParameter {
		/// <summary>
		/// Parameter ID.
		/// </summary>
		public string? ParameterId;

		/// <summary>
		/// Blend type.
		/// </summary>
		public ExpressionBlendType BlendType;

		/// <summary>
		/// Value.
		/// </summary>
		public float Value;
	}
}
