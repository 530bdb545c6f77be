/*
 * Job interface whose Execute receives one entity-pair contact with its index; JobProducerType
 * makes PhysicsContactsScheduler.EntityJobStruct the producer that schedules it.
 */
using AldeTec.Misc;
using GGUtil.Math;
using Unity.Burst;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;

namespace AldeTec.Collision
{
	[GGUtil.BurstVerifiable]
	[JobProducerType(typeof(PhysicsContactsScheduler.EntityJobStruct<>))]
	public interface IJobForEntityPhysicsContacts
	{
		void Execute(GameEntityContact entityContact, int index);
	}
}
