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
	}
}
