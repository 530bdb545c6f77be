using GGECS;
using GGUtil.Math;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace AldeTec.Collision
{
	internal struct CollisionMap
	{
		private unsafe fixed int _map[PhysGlobal.MAX_LAYERS];

		/// <summary>
		/// Sets the layers the layer collides with, and the layer's bit in every other layer's mask.
		/// </summary>
		public void SetCollisionMask(int layer, int layerMask) {
			for (int i = 0; i < PhysGlobal.MAX_LAYERS; i++)
				SetCollision(layer, i, (layerMask & (1 << i)) != 0);
		}

		/// <summary>
		/// Both bits are always set or cleared together, so the map stays symmetric:
		/// IsCollisionAllowed(a, b) equals IsCollisionAllowed(b, a). Both layers must be below
		/// MAX_LAYERS.
		/// </summary>
		public unsafe void SetCollision(int layer1, int layer2, bool collision) {
			if (collision) {
				_map[layer1] |= 1 << layer2;
				_map[layer2] |= 1 << layer1;
			} else {
				_map[layer1] &= ~(1 << layer2);
				_map[layer2] &= ~(1 << layer1);
			}
		}

		public unsafe bool IsCollisionAllowed(int layer1, int layer2) {
			// A layer at or past MAX_LAYERS gives false instead of reading past the fixed buffer.
			return layer1 < PhysGlobal.MAX_LAYERS && layer2 < PhysGlobal.MAX_LAYERS && (_map[layer1] & (1 << layer2)) != 0;
		}

		/// <summary>
		/// The layers the layer collides with; none for a layer of 32 or more (no collision layer).
		/// </summary>
		public unsafe int GetCollisionMask(int layer) {
			return layer < PhysGlobal.MAX_LAYERS ? _map[layer] : 0;
		}
	}
}
