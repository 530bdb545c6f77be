/*
 * Keeps a PhysicsEntityDesc in natively allocated storage, so it can live inside native containers
 * and be serialized, and expands it into the component layout of a physics entity. The caller owns
 * the allocation. It must be created through a constructor or Deserialize before use and released
 * with one of the Dispose overloads. GetCreateEntityDesc reads the stored desc and builds a new
 * entity description whose archetype and component values follow the desc's flags and shapes.
 */
using System;
using GGECS;
using AldeTec.Collision;
using GGUtil.Containers;
using GGUtil.Serialization;
using Unity.Collections;
using Unity.Jobs;

namespace AldeTec {
    /// <summary>
    /// Used with PhysicsWorld.AddEntity for creating a physics entity as well as generating
    ///  all the entity desc setup of all the necessary components for physics.
    /// 
    /// Allows for nativecontainers as part of its desc.
    /// 
    /// If it has a maximum of 4 ColliderDatas it will still create a job safe handle.
    /// 
    /// This is a unsafe version that relies on the initializer knowing how to dispose
    ///  of allocated nativecontainers safely.
    /// </summary>
    public struct UnsafeNativeCreatePhysicsEntityDesc : IGGSerializable, IDisposable {
        internal UnsafeNativeItem<PhysicsEntityDesc> physDescItem;

        public PhysicsEntityDesc desc => physDescItem.GetValue();
        public bool isCreated => physDescItem.IsCreated;

        public UnsafeNativeCreatePhysicsEntityDesc(
            PhysicsEntityDesc physDesc,
            Allocator allocator)
        {
            // Uninitialized memory is enough here because SetValue overwrites it immediately.
            physDescItem = new UnsafeNativeItem<PhysicsEntityDesc>(allocator, NativeArrayOptions.UninitializedMemory);
            physDescItem.SetValue(physDesc);
        }

        public UnsafeNativeCreatePhysicsEntityDesc(
            Allocator allocator)
        {
            // Cleared memory makes desc return an all-default PhysicsEntityDesc until
            // SetPhysicsDesc is called.
            physDescItem
                = new UnsafeNativeItem<PhysicsEntityDesc>(allocator, NativeArrayOptions.ClearMemory);
        }

        public void SetPhysicsDesc(PhysicsEntityDesc desc) {
            physDescItem.SetValue(desc);
        }

        /// <summary>
        /// The copy gets its own allocation, so it must be disposed separately from other.
        /// </summary>
        public static UnsafeNativeCreatePhysicsEntityDesc CreateCopy(
            UnsafeNativeCreatePhysicsEntityDesc other, Allocator allocator)
        {
            return new UnsafeNativeCreatePhysicsEntityDesc(other.physDescItem.GetValue(), allocator);
        }

        /// <summary>
        /// Each call builds a new description from the current stored value. Every entity gets a
        /// RigidbodyComp, and the other components are added according to the desc's flags and
        /// shapes.
        /// </summary>
        internal UnsafeCreateEntityDesc GetCreateEntityDesc(Allocator allocator) {
            var physDesc = physDescItem.GetValue();
            var desc = new UnsafeCreateEntityDesc(allocator);
            // Only kinematic bodies carry drag, through KinematicComp. All other bodies get
            // StaticComp instead, and their drag value goes unused.
            if (physDesc.isKinematic) {
                desc.archetypeDesc.Add<KinematicComp>();
                desc.SetComponentData(new KinematicComp() {
                    drag = physDesc.drag
                });
            }
            else {
                desc.archetypeDesc.Add<StaticComp>();
            }

            desc.archetypeDesc.Add<RigidbodyComp>();
            // invMass is forced to zero for non-kinematic bodies. For example, a static desc with
            // invMass 2 still stores 0.
            desc.SetComponentData(new RigidbodyComp() {
                invMass = physDesc.isKinematic ? physDesc.invMass : 0,
                friction = physDesc.friction
            });

            // A collision type of None means no collider component is added; otherwise the single
            // collider always uses COLLIDER_ID.
            var hasCollisionData = physDesc.collisionData.type != ColliderType.None;
            if (hasCollisionData) {
                desc.archetypeDesc.Add<ColliderComp>();
                desc.SetComponentData(new ColliderComp() {
                    id = PhysicsWorld.COLLIDER_ID,
                    type = physDesc.collisionData.type,
                    layer = physDesc.collisionData.layer,
                    rotation = physDesc.collisionData.rotation,
                    size = physDesc.collisionData.size
                });
            }

            var triggerCount = physDesc.triggerDatas.Count;
            var hasTriggerDatas = triggerCount != 0;
            if (hasTriggerDatas) {
                desc.archetypeDesc.Add<TriggersComp>();
                var triggersComp = new TriggersComp();
                for (int i = 0; i < triggerCount; ++i) {
                    // Trigger ids count up from START_TRIGGER_ID in list order, so the third
                    // trigger gets START_TRIGGER_ID + 2.
                    var triggerId = PhysicsWorld.START_TRIGGER_ID + (uint)i;
                    var triggerData = physDesc.triggerDatas[i];
                    var trigger = new ColliderComp();
                    trigger.id = triggerId;
                    trigger.type = triggerData.type;
                    trigger.layer = triggerData.layer;
                    trigger.rotation = triggerData.rotation;
                    trigger.size = triggerData.size;
                    triggersComp.triggers.Add(trigger);
                }

                desc.SetComponentData(triggersComp);
            }

            // A grid entry is added only for bodies with a collider or at least one trigger.
            if (hasCollisionData || hasTriggerDatas) {
                desc.archetypeDesc.Add<GridEntryComp>();
            }

            if (physDesc.isSleepable) {
                desc.archetypeDesc.Add<SleepableComp>();
            }

            return desc;
        }

        public void Dispose() {
            physDescItem.Dispose();
        }

        /// <summary>
        /// Release is deferred until handle completes, for cases where jobs still read the stored
        /// desc.
        /// </summary>
        public JobHandle Dispose(JobHandle handle) {
            return physDescItem.Dispose(handle);
        }

        /// <summary>
        /// Only the desc value is written, not the allocator, so Deserialize takes its allocator
        /// from the caller.
        /// </summary>
        public void Serialize<T>(T writer) where T : IBinaryWriter {
            writer.WriteValue(physDescItem.GetValue());
        }

        /// <summary>
        /// The field is replaced with new storage, so call this on an instance that holds no live
        /// allocation.
        /// </summary>
        public void Deserialize<T>(T reader, Allocator allocator) where T : IBinaryReader {
            physDescItem = new UnsafeNativeItem<PhysicsEntityDesc>(allocator, NativeArrayOptions.UninitializedMemory);
            physDescItem.SetValue(reader.ReadValue<PhysicsEntityDesc>());
        }

        /// <summary>
        /// Skips one serialized desc in the stream without allocating anything.
        /// </summary>
        public void Advance<T>(T reader) where T : IBinaryReader {
            reader.AdvanceValue<PhysicsEntityDesc>();
        }
    }
}
