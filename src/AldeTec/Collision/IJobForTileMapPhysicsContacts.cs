/*
 * Job interface whose Execute receives one entity-tile contact with its index; JobProducerType
 * makes PhysicsContactsScheduler.TileMapJobStruct schedule it.
 */
using AldeTec.Misc;
using GGUtil.Math;
using Unity.Burst;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;

namespace AldeTec.Collision
{
	[JobProducerType(typeof(PhysicsContactsScheduler.TileMapJobStruct<>))]
	public interface IJobForTileMapPhysicsContacts
	{
		void Execute(GameTileMapContact tileMapContact, int index);
	}
}
