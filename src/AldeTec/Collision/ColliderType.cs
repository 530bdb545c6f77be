/*
 * Lists the collider shape kinds and the accumulated normal and tangent impulses cached per
 * contact.
 */
using Unity.Mathematics;
using GGUtil.Math;

using static Unity.Mathematics.math;

namespace AldeTec.Collision
{
	public enum ColliderType : byte
	{
		None,
		Circle,
		Box,
		Capsule,
	}

	internal struct ContactCachedData
	{
		public float accumulatedNormalImpulse;
		public float accumulatedTangentImpulse;
	}
}
