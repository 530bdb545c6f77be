// Replaces the maker's entity-component-system GGECS: deferred command buffers (the generic item queue of buffer
// systems and the EntityCommandBuffer with its playback system). Written from the callers in src/. Items are kept
// in the order they were enqueued and processed sorted stably by their `index` (the sort key callers pass), so
// playback is deterministic.
using System;
using System.Collections.Generic;
using GGECS.Systems;
using Unity.Collections;
using Unity.Jobs;

namespace GGECS
{
    /// <summary>Pending items of one command buffer, with their sort index.</summary>
    internal sealed class PendingQueue<T> where T : struct
    {
        private readonly List<(int index, T item)> _items = new List<(int, T)>();

        public void Add(T item, int index) => _items.Add((index, item));

        /// <summary>Takes every pending item out; sorted stably by index when asked, otherwise in enqueue order.</summary>
        public T[] Drain(bool sortByIndex)
        {
            var items = _items.ToArray();
            _items.Clear();
            var result = new T[items.Length];
            for (var i = 0; i < items.Length; i++)
                result[i] = items[i].item;
            if (!sortByIndex)
                return result;
            var order = new int[items.Length];
            for (var i = 0; i < order.Length; i++)
                order[i] = i;
            Array.Sort(order, (a, b) =>
            {
                var c = items[a].index.CompareTo(items[b].index);
                return c != 0 ? c : a.CompareTo(b);
            });
            for (var i = 0; i < order.Length; i++)
                result[i] = items[order[i]].item;
            return result;
        }
    }

    /// <summary>
    /// User-side end of a command buffer (a field of the project's buffer structs; never put in a native
    /// container, so it may hold a reference to the system's pending queue).
    /// </summary>
    public struct CommandBufferQueue<T> where T : struct
    {
        internal PendingQueue<T> pending;

        /// <summary>Queues the item; `index` is its sort key at processing.</summary>
        public void Enqueue(T item, int index)
        {
            if (pending == null)
                throw new InvalidOperationException("The command buffer was not obtained from its system.");
            pending.Add(item, index);
        }
    }

    /// <summary>System-side end of a command buffer: the pending queue of a buffer or trigger system.</summary>
    public class CommandBuffer<T> where T : unmanaged
    {
        private readonly PendingQueue<T> _pending = new PendingQueue<T>();

        internal CommandBufferQueue<T> CreateQueue() => new CommandBufferQueue<T> { pending = _pending };

        internal T[] Drain(bool sortByIndex) => _pending.Drain(sortByIndex);

        /// <summary>Binds a cached user-side queue to this buffer's pending items.</summary>
        public void UpdateQueue(ref CommandBufferQueue<T> queue) => queue.pending = _pending;

        /// <summary>
        /// Drains every pending item into `output` (appended) at once. `sortByIndex`: true sorts the items stably by
        /// their enqueue index, as the regular update does (trigger prediction passes true and then applies them in
        /// that order); false keeps enqueue order (tile prediction passes false and only discards them).
        /// </summary>
        public JobHandle ScheduleProcessQueue(NativeList<T> output, bool sortByIndex, JobHandle dependsOn)
        {
            foreach (var item in Drain(sortByIndex))
                output.Add(item);
            return dependsOn;
        }
    }

    /// <summary>
    /// Deferred structural changes, played back when the world's entityCmdSystem is updated (in both system
    /// groups). EnqueueCreateEntity reserves the entity id at once: that id is the one the entity gets.
    /// </summary>
    public struct EntityCommandBuffer : IECSBuffer
    {
        internal EntityCommandBufferSystem system;

        private EntityCommandBufferSystem System =>
            system ?? throw new InvalidOperationException("The EntityCommandBuffer was not obtained from its system.");

        /// <summary>Reserves the entity now and copies the desc (the caller disposes it right after).</summary>
        public ECSEntity EnqueueCreateEntity(UnsafeCreateEntityDesc desc, int index, uint worldVersion)
        {
            var sys = System;
            var entity = sys.manager.ReserveEntity();
            sys.pending.Add(new EntityCommand
            {
                kind = EntityCommand.Kind.Create,
                entity = entity,
                desc = desc.data.Clone(),
                version = worldVersion
            }, index);
            return entity;
        }

        /// <summary>True for live entities and for entities reserved by a pending create.</summary>
        public bool IsEntityValid(ECSEntity e)
        {
            var m = System.manager;
            return m.IsEntityValid(e) || m.IsReserved(e);
        }

        public void EnqueueDestroyEntity(ECSEntity e, int index) =>
            System.pending.Add(new EntityCommand { kind = EntityCommand.Kind.Destroy, entity = e }, index);

        /// <summary>Adds a default T at playback (no change if the entity has it by then).</summary>
        public void EnqueueAddComponent<T>(ECSEntity e, ECSComponentId id, int index) where T : struct
        {
            if (id.value != ComponentTypeId<T>.id)
                throw new ArgumentException($"{id} is not the id of {typeof(T).Name}.");
            System.pending.Add(new EntityCommand { kind = EntityCommand.Kind.AddComponent, entity = e, componentId = id.value },
                index);
        }
    }

    internal struct EntityCommand
    {
        public enum Kind
        {
            Create,
            Destroy,
            AddComponent
        }

        public Kind kind;
        public ECSEntity entity;
        public EntityDescData desc;
        public int componentId;
        public uint version;
    }

    /// <summary>The world's entityCmdSystem: hands out EntityCommandBuffers and plays them back when updated.</summary>
    public sealed unsafe class EntityCommandBufferSystem : ECSSystemBase, IBufferProvider<EntityCommandBuffer>
    {
        internal readonly PendingQueue<EntityCommand> pending = new PendingQueue<EntityCommand>();

        internal EntityManager manager => entityManager;

        internal EntityCommandBufferSystem()
        {
        }

        public EntityCommandBuffer GetBuffer() => new EntityCommandBuffer { system = this };

        public void UpdateBuffer(ref EntityCommandBuffer buffer) => buffer.system = this;

        internal override void InternalUpdate() => Playback();

        internal override void InternalClearQueues()
        {
            foreach (var cmd in pending.Drain(false))
                if (cmd.kind == EntityCommand.Kind.Create && manager.IsReserved(cmd.entity))
                    manager.FreeSlot(cmd.entity.index);
        }

        /// <summary>Applies every pending command sorted stably by index; commands on dead entities are skipped.</summary>
        internal void Playback()
        {
            var m = manager;
            foreach (var cmd in pending.Drain(true))
            {
                switch (cmd.kind)
                {
                    case EntityCommand.Kind.Create:
                        if (!m.IsReserved(cmd.entity))
                            break; // destroyed before it was created
                        m.MakeAlive(cmd.entity);
                        m.ApplyDesc(cmd.entity, cmd.desc, cmd.version);
                        break;
                    case EntityCommand.Kind.Destroy:
                        if (m.IsEntityValid(cmd.entity) || m.IsReserved(cmd.entity))
                            m.FreeSlot(cmd.entity.index);
                        break;
                    case EntityCommand.Kind.AddComponent:
                        if (m.IsEntityValid(cmd.entity))
                            m.AddRaw(cmd.entity, cmd.componentId, null, m.version);
                        break;
                }
            }
        }
    }
}
