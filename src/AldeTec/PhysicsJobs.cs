/*
 * Declares the job interface for syncing physics entity positions; JobProducerType ties it to
 * PhysicsSyncScheduler.JobStruct, which schedules it.
 */
using GGECS;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace AldeTec
{
	[GGUtil.BurstVerifiable]
	[JobProducerType(typeof(PhysicsSyncScheduler.JobStruct<>))]
	public interface IJobForPhysicsSync
	{
		void ExecuteSync(PhysicsEntity entity, float2 position, int index);
	}
}
