namespace Brisaza.Live2D.Cubism.Framework {
	/// <summary>
	/// Physical simulation particle.
	/// </summary>
	public struct CubismPhysicsParticle {
		/// <summary>
		/// Initial position.
		/// </summary>
		public float InitialX;

		/// <summary>
		/// Initial position.
		/// </summary>
		public float InitialY;

		/// <summary>
		/// Mobility.
		/// </summary>
		public float Mobility;

		/// <summary>
		/// Delay.
		/// </summary>
		public float Delay;

		/// <summary>
        /// Acceleration.
		/// </summary>
		public float Acceleration;

		/// <summary>
        /// Distance from parent particle - size.
		/// </summary>
		public float Radius;

		/// <summary>
        /// Position.
		/// </summary>
		public float PositionX;

		/// <summary>
		/// Position.
		/// </summary>
		public float PositionY;

		/// <summary>
		/// Last position.
		/// </summary>
		public float LastPositionX;

		/// <summary>
		/// Last position.
		/// </summary>
		public float LastPositionY;

		/// <summary>
		/// Last gravity.
		/// </summary>
		public float LastGravityX;

		/// <summary>
		/// Last gravity.
		/// </summary>
		public float LastGravityY;

		/// <summary>
		/// Force to be added.
		/// </summary>
        public float ForceX;

		/// <summary>
		/// Force to be added.
		/// </summary>
		public float ForceY;

		/// <summary>
		/// Velocity.
		/// </summary>
        public float VelocityX;

		/// <summary>
        /// Velocity.
		/// </summary>
		public float VelocityY;
	}
}
