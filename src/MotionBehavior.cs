/*
 * Names two motion behaviors, V1 and V2, with underlying values 0 and 1.
 */
namespace Brisaza.Live2D.Cubism.Framework {
	/// <summary>
	/// Motion Behaviors.
	/// </summary>
	public enum MotionBehavior {
		V1,

		V2
	}
}
