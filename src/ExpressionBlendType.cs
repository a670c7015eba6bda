/*
 * Enumerates the blend types that an ExpressionParameter carries alongside its Value.
 */
namespace Brisaza.Live2D.Cubism.Framework {
	/// <summary>
	/// Expression blend types.
	/// </summary>
	public enum ExpressionBlendType {
		Additive,
		Multiply,
		Overwrite
	}
}
