namespace Brisaza.Live2D.Cubism.Framework {
	/// <summary>
	/// Motion event.
	/// </summary>
	public struct CubismMotionEvent {
		/// <summary>
		/// Time this event should trigger.
		/// </summary>
		public float FireTime;

		/// <summary>
		/// Value the event represents.
		/// </summary>
		public string? Value;
	}
}
