// Replaces the maker's entity-component-system GGECS: trigger systems (per-entity commands queued through a
// TriggerCommandBuffer and handled when the system is updated). Written from the callers in src/.
using GGECS.Systems;
using Unity.Collections;
using Unity.Jobs;

namespace GGECS.Triggers
{
    /// <summary>Marker of trigger payload structs.</summary>
    public interface IECSTrigger
    {
    }

    /// <summary>A queued trigger: the entity it targets and its payload (unmanaged: lives in NativeList).</summary>
    public struct Trigger<T> where T : struct, IECSTrigger
    {
        internal ECSEntity entity;
        internal T trigger;
    }

    /// <summary>User-side buffer of a trigger system.</summary>
    public struct TriggerCommandBuffer<T> : IECSBuffer where T : unmanaged, IECSTrigger
    {
        internal CommandBufferQueue<Trigger<T>> queue;

        /// <summary>Queues the trigger; `index` is its sort key at processing.</summary>
        public void EnqueueTrigger(ECSEntity entity, T trigger, int index) =>
            queue.Enqueue(new Trigger<T> { entity = entity, trigger = trigger }, index);
    }

    /// <summary>Triggers handed to OnHandleTriggers.</summary>
    public struct TriggerList<T> where T : unmanaged, IECSTrigger
    {
        public NativeList<Trigger<T>> triggers;
        public EntityManager entityManager;
    }

    public interface ITriggerJob<T>
    {
        void Execute(ECSEntity entity, int index, T trigger);
    }

    public static class TriggerJobScheduler
    {
        /// <summary>Calls job.Execute(entity, i, trigger) for every trigger in list order, at once.</summary>
        public static JobHandle Schedule<TJob, T>(ref TJob job, TriggerList<T> triggers, JobHandle dependsOn)
            where TJob : struct, ITriggerJob<T> where T : unmanaged, IECSTrigger
        {
            var list = triggers.triggers;
            for (var i = 0; i < list.Length; i++)
            {
                var t = list[i];
                job.Execute(t.entity, i, t.trigger);
            }

            return dependsOn;
        }
    }

    /// <summary>
    /// System that handles triggers: when updated, the queued triggers (sorted stably by enqueue index) are handed
    /// to OnHandleTriggers.
    /// </summary>
    public abstract class JobTriggerSystem<T> : ECSSystemBase, IBufferProvider<TriggerCommandBuffer<T>>
        where T : unmanaged, IECSTrigger
    {
        protected JobHandle systemHandle { get; private set; }

        protected CommandBuffer<Trigger<T>> buffer { get; } = new CommandBuffer<Trigger<T>>();

        internal override void InternalCreate() => OnCreateTriggerSystem();

        internal override void InternalUpdate()
        {
            var list = new NativeList<Trigger<T>>(Allocator.TempJob);
            try
            {
                foreach (var item in buffer.Drain(true))
                    list.Add(item);
                systemHandle = OnHandleTriggers(new TriggerList<T> { triggers = list, entityManager = entityManager },
                    systemHandle);
                systemHandle.Complete();
            }
            finally
            {
                list.Dispose();
            }
        }

        internal override void InternalClearQueues() => buffer.Drain(false);

        protected virtual void OnCreateTriggerSystem()
        {
        }

        protected virtual JobHandle OnHandleTriggers(TriggerList<T> triggerList, JobHandle handle) => handle;

        public TriggerCommandBuffer<T> GetBuffer() => new TriggerCommandBuffer<T> { queue = buffer.CreateQueue() };

        public void UpdateBuffer(ref TriggerCommandBuffer<T> buffer) => this.buffer.UpdateQueue(ref buffer.queue);
    }
}
