/*
 * Applies queued PhysicsTrigger commands to physics entities, either authoritatively for every
 * targeted entity or as a prediction for one chosen entity. OnHandleTriggers runs
 * HandleTriggersJob, which edits components through a world transaction and keeps each entity's
 * PartitionGrid entry in step with its position, collider and triggers. OnPredictTriggers drains
 * the same queue into a temporary list and runs HandlePredictedTriggersJob, which writes rigidbody
 * and kinematic data directly, only for the entity set by SetPredictingEntity. Both jobs switch on
 * trigger.action, and vectorValue and intValue carry a different meaning per action.
 */
using GGECS;
using GGECS.Triggers;
using AldeTec.Collision;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using GGUtil.Math;

namespace AldeTec
{
    internal class PhysicsTriggerSystem : JobTriggerSystem<PhysicsTrigger>
    {
        /// <summary>
        /// Component set whose job dependency the prediction pass waits on and then extends; both
        /// components are read-write because HandlePredictedTriggersJob writes them.
        /// </summary>
        private DependencyDesc _predictingDesc;
        /// <summary>
        /// Only triggers aimed at this entity are applied by the prediction pass; it stays as set
        /// until SetPredictingEntity is called again.
        /// </summary>
        private ECSEntity _predictingEntity;

        protected override void OnCreateTriggerSystem()
        {
            _predictingDesc = new DependencyDesc(
                new CompType[]
                {
                    CompType.ReadWrite<RigidbodyComp>(), CompType.ReadWrite<KinematicComp>()
                });
            
            // These declarations back the GetExternalData and GetWorldTransaction calls made in
            // OnHandleTriggers.
            UsesExternalData<AldeTec.Misc.PartitionGrid>();
            UsesWorldTransaction();
        }

        public void SetPredictingEntity(ECSEntity entity)
        {
            _predictingEntity = entity;
        }

        protected override JobHandle OnHandleTriggers(TriggerList<PhysicsTrigger> triggerList, JobHandle handle)
        {
            var job = new HandleTriggersJob
            {
                transaction = GetWorldTransaction(),
                grid = GetExternalData<AldeTec.Misc.PartitionGrid>(),
                tracer = GGECS.GGDebug.ChecksumBurstTracerHelper.Get()
            };

            handle = TriggerJobScheduler.Schedule(ref job, triggerList, handle);
            return handle;
        }

        public void OnPredictTriggers()
        {
            // Waits for any job still using RigidbodyComp or KinematicComp and for this system's
            // own work before the queue is read.
            JobHandle predictionHandle = world.compDepManager.GetDependency(_predictingDesc);
            predictionHandle = JobHandle.CombineDependencies(predictionHandle, systemHandle);
            NativeList<Trigger<PhysicsTrigger>> predictionList =
                new NativeList<Trigger<PhysicsTrigger>>(Allocator.TempJob);
            // Copies queued triggers into predictionList; the list is TempJob-allocated, so it is
            // disposed below once the job reading it has finished.
            predictionHandle = buffer.ScheduleProcessQueue(predictionList, true, predictionHandle);

            var triggerList = new TriggerList<PhysicsTrigger>
            {
                triggers = predictionList,
                entityManager = entityManager
            };

            var job = new HandlePredictedTriggersJob
            {
                bodyComp = entityManager.GetComponentFromEntity<RigidbodyComp>(),
                kinematicComp = entityManager.GetComponentFromEntity<KinematicComp>(),
                predictingEntity = _predictingEntity,
                worldVersion = entityManager.worldVersion
            };
            
            predictionHandle = TriggerJobScheduler.Schedule(ref job, triggerList, predictionHandle);
            predictionHandle = predictionList.Dispose(predictionHandle);
            // Registering the final handle under _predictingDesc makes later users of
            // RigidbodyComp and KinematicComp wait for the predicted writes and for the list
            // disposal.
            world.AddDependency(predictionHandle, _predictingDesc);
        }

        /// <summary>
        /// Authoritative handler: entity changes go through the transaction, grid entries are
        /// rebuilt where colliders or position change, and each handled trigger ends by waking its
        /// entity.
        /// </summary>
        [BurstCompile]
        private struct HandleTriggersJob : ITriggerJob<PhysicsTrigger>
        {
            public EntityManagerTransaction transaction;
            /// <summary>
            /// Grid entries are added and removed directly on this structure, while component
            /// changes go through the transaction.
            /// </summary>
            public AldeTec.Misc.PartitionGrid grid;
            public GGECS.GGDebug.ChecksumBurstTracerHelper tracer;

            public void Execute(ECSEntity entity, int index, PhysicsTrigger trigger)
            {
                // Triggers whose entity the transaction no longer reports as valid are dropped
                // before any component is read.
                if (!transaction.IsEntityValid(entity))
                {
                    return;
                }
                
                RigidbodyComp body;
                KinematicComp kinematicComp;
                TriggersComp triggersComp;
                ColliderComp colliderComp;
                
                switch (trigger.action)
                {
                    // AddForce only affects entities with KinematicComp; intValue picks the
                    // ForceType and vectorValue is added to the force already accumulated.
                    case PhysicsBufferAction.AddForce:
                        if (transaction.TryGetComponent(entity, out kinematicComp))
                        {
                            ForceType type = (ForceType) trigger.intValue;

                            float2 force;
                            
                            switch (type)
                            {
                                case ForceType.Force:
                                    force = trigger.vectorValue;
                                    break;
                                case ForceType.VelocityChange:
                                    body = transaction.GetComponent<RigidbodyComp>(entity);
                                    // A velocity change becomes a force by dividing by invMass,
                                    // which multiplies by mass: vectorValue (2, 0) with invMass
                                    // 0.5 adds force (4, 0).
                                    force = trigger.vectorValue / body.invMass;
                                    break;
                                default:
                                    throw new System.ComponentModel.InvalidEnumArgumentException();
                            }
                            
                            kinematicComp.force += force;
                            transaction.SetComponent(entity, kinematicComp);
                        }
                        break;
                    // Overwrites the accumulated force instead of adding to it.
                    case PhysicsBufferAction.SetForce:
                        if (transaction.TryGetComponent(entity, out kinematicComp))
                        {
                            kinematicComp.force = trigger.vectorValue;
                            transaction.SetComponent(entity, kinematicComp);
                        }
                        break;
                    // SetPosition moves the body and, if it already has a grid entry, re-registers
                    // it with bounds rebuilt around the new position.
                    case PhysicsBufferAction.SetPosition:
                        body = transaction.GetComponent<RigidbodyComp>(entity);
                        body.position = trigger.vectorValue;
                        transaction.SetComponent(entity, body);

                        // Starts as a zero-size box at the new position, so the bounds contain
                        // that point even when the entity has no collider or triggers.
                        bounds newBounds = new bounds(body.position, float2.zero);
                        
                        int gridMask = 0;
                        // Without a main collider the entry keeps NO_LAYER as its layer and a mask
                        // built from trigger layers alone.
                        byte gridLayer = PhysGlobal.NO_LAYER;
                        
                        if (transaction.TryGetComponent(entity, out colliderComp))
                        {
                            newBounds.Encapsulate(colliderComp.CalculateBounds(body.position));
                            // The grid mask has one bit per layer: a collider on layer 3 gives
                            // mask 8, and a trigger on layer 1 then raises it to 10; gridLayer
                            // keeps only the main collider's layer.
                            gridMask = 1 << colliderComp.layer;
                            gridLayer = colliderComp.layer;
                        }

                        if (transaction.TryGetComponent(entity, out triggersComp))
                        {
                            for (int i = 0, c = triggersComp.triggers.Count; i < c; i++)
                            {
                                ColliderComp col = triggersComp.triggers[i];
                                newBounds.Encapsulate(col.CalculateBounds(body.position));
                                gridMask |= (1 << col.layer);
                            }
                        }

                        // Only entities that already own a grid entry are re-registered; the old
                        // entry is removed first so the entity is not listed twice.
                        if (transaction.TryGetComponent(entity, out GridEntryComp gridEntry))
                        {
                            grid.RemoveFromGrid(entity, gridEntry.entry);
                            gridEntry.entry = grid.AddToGrid(entity, gridMask, gridLayer, newBounds);
                            transaction.SetComponent(entity, gridEntry);    
                        }
                        
                        break;
                    // vectorValue.x carries the mass and is stored as its inverse: a mass of 4
                    // gives invMass 0.25.
                    case PhysicsBufferAction.SetMass:
                        body = transaction.GetComponent<RigidbodyComp>(entity);
                        body.invMass = 1.0f / trigger.vectorValue.x;
                        transaction.SetComponent(entity, body);
                        break;
                    case PhysicsBufferAction.SetDrag:
                        if (transaction.TryGetComponent(entity, out kinematicComp))
                        {
                            kinematicComp.drag = trigger.vectorValue.x;
                            transaction.SetComponent(entity, kinematicComp);
                        }
                        break;
                    // Edits the trigger collider whose id equals intValue; a colData type of None
                    // deletes it, any other type overwrites its type, layer, size and rotation.
                    case PhysicsBufferAction.SetTrigger:
                        if (transaction.TryGetComponent(entity, out triggersComp))
                        {
                            for (int i = 0; i < triggersComp.triggers.Count; i++)
                            {
                                if (triggersComp.triggers[i].id == trigger.intValue)
                                {
                                    var colData = trigger.colData;
                                    ColliderComp colComp = triggersComp.triggers[i];
                                    
                                    if (colData.type == ColliderType.None)
                                    {
                                        triggersComp.triggers.RemoveAt(i);
                                        
                                        // When the last trigger is deleted the whole TriggersComp
                                        // is removed rather than kept empty.
                                        if (triggersComp.triggers.Count == 0)
                                        {
                                            transaction.RemoveComponent<TriggersComp>(entity);
                                        }
                                        else
                                        {
                                            transaction.SetComponent(entity, triggersComp);
                                        }
                                    }
                                    else
                                    {
                                        colComp.type = colData.type;
                                        colComp.layer = colData.layer;    
                                        colComp.size = colData.size;
                                        colComp.rotation = colData.rotation;
                                        triggersComp.triggers[i] = colComp;
                                        transaction.SetComponent(entity, triggersComp);
                                    }

                                    // Rebuilds the grid entry from the edited collider set, which
                                    // also drops the entity from the grid when neither a collider
                                    // nor triggers remain.
                                    RecalculateBounds(entity);

                                    // Leaves the for loop after the first matching id; the outer
                                    // switch case still ends at the break below.
                                    break;
                                }
                            }
                        }
                        break;
                    // Only changes an existing ColliderComp and never adds one; type None removes
                    // it. RecalculateBounds runs either way, so the grid is refreshed even when
                    // the entity had no collider.
                    case PhysicsBufferAction.SetCollider:
                        if (transaction.TryGetComponent(entity, out colliderComp))
                        {
                            var colData = trigger.colData;

                            if (colData.type == ColliderType.None)
                            {
                                transaction.RemoveComponent<ColliderComp>(entity);
                            }
                            else
                            {
                                colliderComp.type = colData.type;
                                colliderComp.layer = colData.layer;
                                colliderComp.size = colData.size;
                                colliderComp.rotation = colData.rotation;
                                transaction.SetComponent(entity, colliderComp);
                            }
                        }
                        
                        RecalculateBounds(entity);
                        break;
                    case PhysicsBufferAction.SetVelocity:
                        body = transaction.GetComponent<RigidbodyComp>(entity);
                        body.velocity = trigger.vectorValue;
                        transaction.SetComponent(entity, body);
                        break;
                    // Turns the body kinematic, with vectorValue.x as mass and vectorValue.y as
                    // drag; an entity that is already kinematic is left as it is, so a repeated
                    // trigger does not reset its force or mass.
                    case PhysicsBufferAction.SetKinematic:
                        if (!transaction.HasComponent<KinematicComp>(entity))
                        {
                            // SolverSystem's integration query excludes StaticComp, so leaving it
                            // on would keep the new kinematic body from moving.
                            transaction.RemoveComponent<StaticComp>(entity);

                            KinematicComp kinematicData = new KinematicComp
                            {
                                drag = trigger.vectorValue.y
                            };
                            transaction.AddComponent(entity, kinematicData);
                            
                            body = transaction.GetComponent<RigidbodyComp>(entity);
                            // A mass of 2 gives invMass 0.5.
                            body.invMass = 1.0f / trigger.vectorValue.x;
                            transaction.SetComponent(entity, body);

                            CheckWakeUp(entity);
                        }
                        break;
                    
                    // Drops KinematicComp and zeroes velocity and invMass; SolverSystem's query
                    // excludes StaticComp, so integration no longer moves the body. An entity
                    // already static is left as it is.
                    case PhysicsBufferAction.SetStatic:
                        if (!transaction.HasComponent<StaticComp>(entity))
                        {
                            transaction.RemoveComponent<KinematicComp>(entity);
                            transaction.AddComponent(entity, new StaticComp());

                            body = transaction.GetComponent<RigidbodyComp>(entity);
                            body.velocity = float2.zero;
                            body.invMass = 0;
                            transaction.SetComponent(entity, body);
                            
                            CheckWakeUp(entity);
                        }
                        
                        break;
                    
                    // The grid entry is removed before the entity is destroyed, while its
                    // GridEntryComp can still be read.
                    case PhysicsBufferAction.Destroy:
                        if (transaction.TryGetComponent(entity, out GridEntryComp gridEntryComp))
                        {
                            grid.RemoveFromGrid(entity, gridEntryComp.entry);
                        }
                        
                        transaction.DestroyEntity(entity);
                        
                        break;

                    default:
                        throw new System.ComponentModel.InvalidEnumArgumentException();
                }
                
                // Every handled action wakes the entity, so SolverSystem, whose query excludes
                // AsleepComp, integrates it again.
                CheckWakeUp(entity);
            }

            /// <summary>
            /// Checks validity first because this also runs after the Destroy case.
            /// </summary>
            private void CheckWakeUp(ECSEntity entity)
            {
                if (transaction.IsEntityValid(entity) && transaction.HasComponent<AsleepComp>(entity))
                {
                    transaction.RemoveComponent<AsleepComp>(entity);
                }
            }

            /// <summary>
            /// Removes any existing grid entry, then re-adds the entity with bounds and a layer
            /// mask built from its current collider and triggers; with neither present,
            /// GridEntryComp is removed instead.
            /// </summary>
            private void RecalculateBounds(ECSEntity entity)
            {
                bounds combinedBounds = default;
                
                int gridMask = 0;
                byte gridLayer = PhysGlobal.NO_LAYER;
                bool hasCollision = false;
                
                RigidbodyComp body = transaction.GetComponent<RigidbodyComp>(entity);
                
                if (transaction.TryGetComponent(entity, out GridEntryComp gridEntry))
                {
                    grid.RemoveFromGrid(entity, gridEntry.entry);
                }
                
                if (transaction.TryGetComponent(entity, out ColliderComp colliderComp))
                {
                    hasCollision = true;
                        
                    combinedBounds = colliderComp.CalculateBounds(body.position);
                    gridMask = 1 << colliderComp.layer;
                    gridLayer = colliderComp.layer;
                }

                if (transaction.TryGetComponent(entity, out TriggersComp triggersComp))
                {
                    hasCollision = true;
                    for (int i = 0, c = triggersComp.triggers.Count; i < c; i++)
                    {
                        ColliderComp col = triggersComp.triggers[i];
                        // With no main collider gridLayer is still NO_LAYER, so the first
                        // trigger's bounds replace the default value of combinedBounds rather than
                        // being merged into it.
                        if (i == 0 && gridLayer == PhysGlobal.NO_LAYER)
                        {
                            combinedBounds = col.CalculateBounds(body.position);
                        }
                        else
                        {
                            combinedBounds.Encapsulate(col.CalculateBounds(body.position));    
                        }
                        gridMask |= (1 << col.layer);
                    }
                }
                
                if (hasCollision)
                {
                    // GridEntryComp is added when missing so the SetComponent below writes a
                    // component the entity has.
                    if (!transaction.HasComponent<GridEntryComp>(entity))
                    {
                        transaction.AddComponent(entity, new GridEntryComp());
                    }
                    
                    // A fresh entry replaces the one removed at the top of the method.
                    GridEntryComp gridEntryComp = new GridEntryComp();
                    gridEntryComp.entry = grid.AddToGrid(entity, gridMask, gridLayer, combinedBounds);
                    transaction.SetComponent(entity, gridEntryComp);
                }
                else
                {
                    if (transaction.HasComponent<GridEntryComp>(entity))
                    {
                        transaction.RemoveComponent<GridEntryComp>(entity);
                    }
                }
            }
        }
        
        /// <summary>
        /// Prediction handler: applies only triggers targeting predictingEntity, writing
        /// RigidbodyComp and KinematicComp directly with worldVersion on each write; it does not
        /// touch the grid, colliders, triggers or AsleepComp.
        /// </summary>
        [BurstCompile]
        private struct HandlePredictedTriggersJob : ITriggerJob<PhysicsTrigger>
        {
            public ComponentFromEntity<RigidbodyComp> bodyComp;
            public ComponentFromEntity<KinematicComp> kinematicComp;
            public ECSEntity predictingEntity;
            public uint worldVersion;
            
            public void Execute(ECSEntity entity, int index, PhysicsTrigger trigger)
            {
                // Triggers for any other entity are ignored, so one prediction pass changes only
                // the predicted body.
                if (!bodyComp.IsEntityValid(entity) || entity != predictingEntity)
                {
                    return;
                }

                switch (trigger.action)
                {
                    case PhysicsBufferAction.AddForce:
                        if (kinematicComp.HasComponent(entity))
                        {
                            ForceType type = (ForceType) trigger.intValue;
                            
                            float2 force;

                            switch (type)
                            {
                                case ForceType.Force:
                                    force = trigger.vectorValue;
                                    break;
                                case ForceType.VelocityChange:
                                    // Without a RigidbodyComp the vector is used unscaled, as for
                                    // ForceType.Force.
                                    if (bodyComp.HasComponent(entity))
                                    {
                                        RigidbodyComp body = bodyComp.GetComponent(entity);
                                        force = trigger.vectorValue / body.invMass;    
                                    }
                                    else
                                    {
                                        force = trigger.vectorValue;
                                    }
                                    
                                    break;
                                default:
                                    throw new System.ComponentModel.InvalidEnumArgumentException();
                            }

                            var kinematic = kinematicComp.GetComponent(entity);
                            kinematic.force += force;
                            kinematicComp.SetComponent(entity, kinematic, worldVersion);
                        }
                        break;
                    case PhysicsBufferAction.SetForce:
                        if (kinematicComp.HasComponent(entity))
                        {
                            var kinematic = kinematicComp.GetComponent(entity);
                            kinematic.force = trigger.vectorValue;
                            kinematicComp.SetComponent(entity, kinematic, worldVersion);
                        }

                        break;
                    // Unlike HandleTriggersJob, the predicted position change does not re-register
                    // the entity in the grid.
                    case PhysicsBufferAction.SetPosition:
                        if (bodyComp.HasComponent(entity))
                        {
                            var body = bodyComp.GetComponent(entity);
                            body.position = trigger.vectorValue;
                            bodyComp.SetComponent(entity, body, worldVersion);
                        }
                        
                        break;
                    case PhysicsBufferAction.SetDrag:
                        if (kinematicComp.HasComponent(entity))
                        {
                            var kinematic = kinematicComp.GetComponent(entity);
                            kinematic.drag = trigger.vectorValue.x;
                            kinematicComp.SetComponent(entity, kinematic, worldVersion);
                        }
                        break;
                    case PhysicsBufferAction.SetVelocity:
                        if (bodyComp.HasComponent(entity))
                        {
                            var body = bodyComp.GetComponent(entity);
                            body.velocity = trigger.vectorValue;
                            bodyComp.SetComponent(entity, body, worldVersion);
                        }
                        break;
                    case PhysicsBufferAction.SetMass:
                        if (bodyComp.HasComponent(entity))
                        {
                            var body = bodyComp.GetComponent(entity);
                            body.invMass = 1.0f / trigger.vectorValue.x;
                            bodyComp.SetComponent(entity, body, worldVersion);
                        }
                        break;
                    default:
                        throw new System.ComponentModel.InvalidEnumArgumentException();
                }
            }
        }
    }
}
