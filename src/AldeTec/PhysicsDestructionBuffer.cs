/*
 * Queues entity destruction as a Destroy PhysicsTrigger on its trigger buffer; the trigger carries
 * no payload besides its action.
 */
using Unity.Mathematics;
using GGECS.Triggers;

namespace AldeTec{
	public struct PhysicsDestructionBuffer{
		internal TriggerCommandBuffer<PhysicsTrigger> physTriggerBuffer;

		public void EnqueueDestroyEntity(PhysicsEntity entity, int index){
			var trigger = new PhysicsTrigger{
				action = PhysicsBufferAction.Destroy
			};

			physTriggerBuffer.EnqueueTrigger(entity.ecsEntity, trigger, index);
		}
	}
}
