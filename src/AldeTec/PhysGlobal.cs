/*
 * Shared physics constants; MAX_LAYERS of 32 equals the bits in each int layer mask that
 * CollisionMap keeps.
 */
namespace AldeTec
{
	public static class PhysGlobal
	{
		public const string DEFINE_UNITY_EDITOR = "UNITY_EDITOR";
		internal const float LINEAR_SLOP = 0.005f;
		internal const float AWAKE_SEPARATION = -0.015f;
		/// <summary>
		/// In two's complement, -5 has every bit set except bit 2, so layer 2 is left out.
		/// </summary>
		public const int DEFAULT_RAYCAST_MASK = -5;
		/// <summary>
		/// -1 sets all 32 bits.
		/// </summary>
		public const int ALL_LAYERS = -1;
		public const int MAX_LAYERS = 32;
		public const byte NO_LAYER = 255;
	}
}
