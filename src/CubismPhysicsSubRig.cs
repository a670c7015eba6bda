namespace Brisaza.Live2D.Cubism.Framework {
	/// <summary>
	/// Physical operation subrig.
	/// </summary>
	public struct CubismPhysicsSubRig {
		/// <summary>
		/// Input count.
		/// </summary>
		public int InputCount;
		/// <summary>
		/// Output count.
		/// </summary>
		public int OutputCount;
		/// <summary>
		/// Particle count.
		/// </summary>
		public int ParticleCount;

		/// <summary>
		/// Index into input array.
		/// </summary>
		public int BaseInputIndex;

		/// <summary>
		/// Index into output array.
		/// </summary>
		public int BaseOutputIndex;

		/// <summary>
		/// Index into particle array.
		/// </summary>
		public int BaseParticleIndex;

		/// <summary>
		/// Normalization for position.
		/// </summary>
		public CubismPhysicsNormalization NormalizationPosition;

		/// <summary>
		/// Normalization for angle.
		/// </summary>
		public CubismPhysicsNormalization NormalizationAngle;
	}
}
