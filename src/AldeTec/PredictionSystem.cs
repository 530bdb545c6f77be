/*
 * Runs physics steps ahead of the shared simulation for one chosen entity, and can undo them. The
 * caller picks the entity with SetPredictingEntity and saves its rigidbody, kinematic and
 * grid-entry components with StoreState. It then calls Predict once per predicted step and
 * restores the saved components with RollbackState. Each Predict schedules a Burst job that finds
 * the entity's contacts with other entities and the tile map, solves velocities and positions, and
 * recomputes its grid entry. Contact impulses from one predicted step are kept in persistent
 * lists, so the next step reads them in place of the world's contact caches.
 */
using System;
using GGECS;
using GGECS.Systems;
using AldeTec.Collision;
using AldeTec.Misc;
using GGUtil.Containers;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
// ReSharper disable HeapView.BoxingAllocation OPTIMIZATION
// ReSharper disable HeapView.CanAllocateInSingleThreadedContext

namespace AldeTec
{
    /// <summary>
    /// OnUpdate is empty, so nothing runs on the system's own update; all work goes through the
    /// public methods.
    /// </summary>
    internal class PredictionSystem : ComponentSystem
    {
        private float _fixedDeltaTime;
        private int _velocityIterations;
        private int _positionIterations;
        private float _tileMapFriction;
        private float _maxSpeed;
        
        private DependencyDesc _dependencyDesc;
        
        /// <summary>
        /// Default until SetPredictingEntity is called; StoreState and RollbackState skip it while
        /// it is not a valid entity.
        /// </summary>
        private ECSEntity _entityPredicting;

        /// <summary>
        /// Null means the entity lacked the component at the last StoreState, so RollbackState
        /// leaves that component as it is. Each saved value is paired with its version.
        /// </summary>
        private RigidbodyComp? _storedBody;
        private uint _storedBodyVersion;
        private KinematicComp? _storedKinematic;
        private uint _storedKinematicVersion;
        private GridEntryComp? _storedGridEntryComp;
        private uint _storedGridEntryVersion;

        /// <summary>
        /// Counts Predict calls since the last RollbackState. The first call after a rollback reads
        /// the world's contact caches; later calls read the predicted lists below.
        /// </summary>
        private int _predictedFrames;
        /// <summary>
        /// Owned by this system and disposed in OnDestroy. They are cleared and refilled inside
        /// each job, and cleared again by RollbackState.
        /// </summary>
        private NativeList<PredictedEntityContact> _predictedEntitiesContactCache;
        private NativeList<PredictedTileMapContact> _predictedTileMapContactCache;
        
        public PredictionSystem(float fixedDeltaTime, PhysicsSettings settings)
        {
            _fixedDeltaTime = fixedDeltaTime;

            _velocityIterations = settings.numOfVelocityIterations;
            _positionIterations = settings.numOfPositionIterations;
            _tileMapFriction = settings.tileMapFriction;
            _maxSpeed = settings.globalMaxSpeed;
        }

        protected override void OnCreate()
        {
            _predictedEntitiesContactCache = new NativeList<PredictedEntityContact>(Allocator.Persistent);
            _predictedTileMapContactCache = new NativeList<PredictedTileMapContact>(Allocator.Persistent);
            
            // Declares the component access the job needs, so world.GetDependency orders it
            // against other work on these components and AddDependency makes later work wait for
            // it.
            _dependencyDesc = new DependencyDesc(new[]
            {
                CompType.ReadWrite<RigidbodyComp>(),
                CompType.ReadWrite<KinematicComp>(),
                CompType.ReadWrite<GridEntryComp>(),
                CompType.ReadOnly<ColliderComp>(),
                CompType.ReadOnly<TriggersComp>(),
            });
            // The partition grid and collision tile map are external data the job uses, so they
            // are registered in the same dependency description.
            _dependencyDesc.UpdateExternalData<PartitionGrid>(true);
            _dependencyDesc.UpdateExternalData<CollisionTileMap>(true);
            // Recorded because the job receives the entity database through
            // GetDatabaseNoDependency, which carries no dependency of its own.
            _dependencyDesc.readsFromStructure = true;
        }
        
        protected override void OnDestroy()
        {
            _predictedEntitiesContactCache.Dispose();
            _predictedTileMapContactCache.Dispose();
        }

        protected override void OnUpdate()
        {
        }

        public void SetPredictingEntity(ECSEntity entity)
        {
            // Throws before assigning, so a rejected call keeps the previously chosen entity.
            if (entityManager.HasComponent<SleepableComp>(entity))
            {
                throw new InvalidOperationException("Cannot predict an entity that is sleepable!");
            }
            _entityPredicting = entity;
        }

        public ECSEntity GetPredictingEntity()
        {
            return _entityPredicting;
        }
        
        public void StoreState()
        {
            // An invalid entity leaves the earlier stored values untouched.
            if (!entityManager.IsEntityValid(_entityPredicting)){
                return;
            }
            
            if (entityManager.TryGetComponent(_entityPredicting, out RigidbodyComp body))
            {
                _storedBody = body;
                // The version is saved so RollbackState can write back the same version number
                // together with the value.
                _storedBodyVersion = entityManager.GetComponentVersion<RigidbodyComp>(_entityPredicting);
            }
            else
            {
                _storedBody = null;
            }

            if (entityManager.TryGetComponent(_entityPredicting, out KinematicComp kinematic))
            {
                _storedKinematic = kinematic;
                _storedKinematicVersion = entityManager.GetComponentVersion<KinematicComp>(_entityPredicting);
            }
            else
            {
                _storedKinematic = null;
            }
            
            if (entityManager.TryGetComponent(_entityPredicting, out GridEntryComp gridEntryComp))
            {
                _storedGridEntryComp = gridEntryComp;
                _storedGridEntryVersion = entityManager.GetComponentVersion<GridEntryComp>(_entityPredicting);
            }
            else
            {
                _storedGridEntryComp = null;
            }
        }

        /// <summary>
        /// Restores only the components that StoreState captured, and only if the entity is still
        /// valid. The caches and frame counter are reset regardless, so the next Predict starts
        /// again from the world's contact caches.
        /// </summary>
        public void RollbackState()
        {
            // Rollback state
            if (entityManager.IsEntityValid(_entityPredicting))
            {
                if (_storedBody != null)
                {
                    entityManager.SetComponent(_entityPredicting, _storedBody.Value, _storedBodyVersion);
                }

                if (_storedKinematic != null)
                {
                    entityManager.SetComponent(_entityPredicting, _storedKinematic.Value, _storedKinematicVersion);
                }

                if (_storedGridEntryComp != null)
                {
                    entityManager.SetComponent(_entityPredicting, _storedGridEntryComp.Value, _storedGridEntryVersion);
                }
            }

            // Clear caches
            _predictedEntitiesContactCache.Clear();
            _predictedTileMapContactCache.Clear();
            _predictedFrames = 0;
        }

        /// <summary>
        /// Schedules one predicted step and returns without waiting; the component changes are
        /// visible only once the job has completed through the world's dependency chain.
        /// </summary>
        public void Predict(CollisionMap collisionMap, NativeHashMap<EntityContactKey, ContactCachedData> entitiesContactCache, 
            NativeHashMap<TileMapContactKey, ContactCachedData> tileContactCache)
        {
            _predictedFrames++;
            
            var dependency = world.GetDependency(_dependencyDesc);
            // The flag is true from the second call on. The first call after RollbackState makes
            // _predictedFrames 1 and uses the world caches; the second makes it 2 and uses the
            // impulses the first job stored.
            dependency = new PredictPhysicsJob
            {
                entity = _entityPredicting,
                fixedDeltaTime = _fixedDeltaTime,
                grid = world.GetExternalDataSystem<PartitionGrid>().GetExternalData(true),
                collisionTileMap = world.GetExternalDataSystem<CollisionTileMap>().GetExternalData(true),
                collisionMap = collisionMap,
                fromRigidBodyComp = entityManager.GetComponentFromEntity<RigidbodyComp>(),
                fromKinematicComp = entityManager.GetComponentFromEntity<KinematicComp>(),
                fromGridEntryComp = entityManager.GetComponentFromEntity<GridEntryComp>(),
                fromColliderComp = entityManager.GetComponentFromEntity<ColliderComp>(true),
                fromTriggersComp = entityManager.GetComponentFromEntity<TriggersComp>(true),
                
                usePredictedCache = _predictedFrames > 1,
                
                entitiesCache = entitiesContactCache,
                tileMapCache = tileContactCache,
                
                predictedEntitiesCache = _predictedEntitiesContactCache,
                predictedTileMapCache = _predictedTileMapContactCache,
                
                velocityIterations = _velocityIterations,
                positionIterations = _positionIterations,
                tileMapFriction = _tileMapFriction,
                maxSpeed = _maxSpeed,
                
                database = world.GetDatabaseNoDependency(),
                worldVersion = entityManager.worldVersion
            }.Schedule(dependency);
            // Registers the job so later users of these components and external data wait for it.
            world.AddDependency(dependency, _dependencyDesc);
        }

        /// <summary>
        /// Burst job that runs a full solver step for the single entity field. Every field is
        /// filled in by Predict.
        /// </summary>
        [BurstCompile]
        private struct PredictPhysicsJob : IJob
        {
            public ECSEntity entity;
            public float fixedDeltaTime;
            [ReadOnly]
            public PartitionGrid grid;
            [ReadOnly]
            public CollisionTileMap collisionTileMap;
            public CollisionMap collisionMap;
            public ComponentFromEntity<RigidbodyComp> fromRigidBodyComp;
            public ComponentFromEntity<KinematicComp> fromKinematicComp;
            public ComponentFromEntity<GridEntryComp> fromGridEntryComp;
            [ReadOnly]
            public ComponentFromEntity<ColliderComp> fromColliderComp;
            [ReadOnly]
            public ComponentFromEntity<TriggersComp> fromTriggersComp;

            /// <summary>
            /// Chooses which source TryGetContactData reads impulses from in both contact
            /// collections.
            /// </summary>
            public bool usePredictedCache;

            [ReadOnly]
            public NativeHashMap<EntityContactKey, ContactCachedData> entitiesCache;
            public NativeList<PredictedEntityContact> predictedEntitiesCache;

            [ReadOnly]
            public NativeHashMap<TileMapContactKey, ContactCachedData> tileMapCache;
            public NativeList<PredictedTileMapContact> predictedTileMapCache;

            [ReadOnly]
            public EntityManagerDatabase database;
            
            public int velocityIterations;
            public int positionIterations;
            public float tileMapFriction;
            public float maxSpeed;
            
            public uint worldVersion;
            
            public void Execute()
            {
                // Exits if the entity lacks a rigidbody, collider or grid entry. Nothing is
                // written and the predicted lists are left as they were.
                if (!fromRigidBodyComp.IsEntityValid(entity) || !fromRigidBodyComp.TryGetComponent(entity, out var body) 
                                                             || !fromColliderComp.TryGetComponent(entity, out var col)
                                                             || !fromGridEntryComp.TryGetComponent(entity, out var gridEntry))
                {
                    return;
                }
                
                // Temp allocations that live only for this Execute; both lists are disposed before
                // the grid entry update.
                var entityContacts = new NativeList<EntityContact>(Allocator.Temp);
                var entityCollection = new EntityContactsCollection
                {
                    entity = entity,
                    contacts = entityContacts,
                    usePredictedCache = usePredictedCache,
                    cache = entitiesCache,
                    predictedCache = predictedEntitiesCache
                };
                
                // Broad phase entities
                CollisionUtil.BroadPhaseEntitiesCheck(entity, database, grid, collisionMap, body, col, gridEntry, true, entityCollection, 0);
                // Broad phase fills entityCollection.contacts with candidate pairs, and the narrow
                // phase then keeps only those that survive its check.
                NarrowPhaseEntitiesCheck(entityCollection);

                var tileMapContacts = new NativeList<TileMapContact>(Allocator.Temp);
                var tileMapCollection = new TileMapContactsCollection
                {
                    contacts = tileMapContacts,
                    usePredictedCache = usePredictedCache,
                    cache = tileMapCache,
                    predictedCache = predictedTileMapCache
                };

                // Broad phase TileMap
                CollisionUtil.BroadPhaseTileMapCheck(entity, database, collisionTileMap, collisionMap, body, col, tileMapCollection, 0);
                // The tile map goes through the same two phases, with contacts gathered into
                // tileMapCollection.
                NarrowPhaseTileMapCheck(tileMapCollection, body, col);

                // Cleared only after both narrow phases, because TryGetContactData read last
                // step's impulses from these lists during them. AddBackToCaches refills them with
                // this step's contacts.
                predictedEntitiesCache.Clear();
                predictedTileMapCache.Clear();
                
                // Update positions
                if (fromKinematicComp.TryGetComponent(entity, out var kinematic))
                {
                    // Applies and then clears the accumulated force before the solver runs, and
                    // stores the kinematic component back.
                    UpdateUtil.UpdateForce(fixedDeltaTime, maxSpeed, ref body, ref kinematic);
                    fromKinematicComp.SetComponent(entity, kinematic, worldVersion);
                }

                // Written back before solving because BodyGetterSetter reads bodies from the
                // component store, not from this local copy.
                fromRigidBodyComp.SetComponent(entity, body, worldVersion);

                // The solver may read any entity's body, but only writes for the predicted entity
                // are stored, so other bodies keep the values the world gave them.
                var getterSetter = new BodyGetterSetter
                {
                    predictingEntity = entity,
                    bodyComp = fromRigidBodyComp,
                    worldVersion = worldVersion
                };

                // Velocities are solved first, then positions are integrated, then position
                // corrections are applied.
                SolverUtil.HandleVelocityIterations(entityContacts, tileMapContacts, velocityIterations,
                    fixedDeltaTime, tileMapFriction, getterSetter);

                // Update position
                UpdatePosition();
                
                SolverUtil.HandlePositionIterations(entityContacts, tileMapContacts, positionIterations, 
                    getterSetter);

                // Saves the impulses accumulated by the solver so the next Predict can read them.
                AddBackToCaches(entityContacts, tileMapContacts);
                
                // Clean up
                entityContacts.Dispose();
                tileMapContacts.Dispose();
                
                // Reread because the solver and UpdatePosition changed the stored body; the local
                // copy still holds the pre-solve values.
                body = fromRigidBodyComp.GetComponent(entity);
                // The grid entry is recomputed from the collider bounds, widened by each trigger
                // shape at the new position.
                var bounds = col.CalculateBounds(body.position);
                if (fromTriggersComp.TryGetComponent(entity, out var triggers))
                {
                    for (int t = 0; t < triggers.triggers.Count; t++)
                    {
                        bounds.Encapsulate(triggers.triggers[t].CalculateBounds(body.position));
                    }
                }
                gridEntry.entry = grid.GetGridEntry(bounds);
                fromGridEntryComp.SetComponent(entity, gridEntry, worldVersion);
            }
            
            /// <summary>
            /// Sorts the candidates and removes duplicates only when there are at least two. It
            /// runs the narrow check on each one and drops those the check marks with an invalid
            /// entity1.
            /// </summary>
            private void NarrowPhaseEntitiesCheck(EntityContactsCollection collection)
            {
                NativeContainerExtensions.StableSort(collection.contacts.AsArray());
                
                if (collection.contacts.Length > 1)
                {
                    CollisionUtil.RemoveContactDuplicates(collection.contacts);
                }
                // Captured before the loop, so any contacts appended during the narrow checks are
                // not visited.
                int contactsLen = collection.contacts.Length;

                for (int i = 0; i < contactsLen; i++)
                {
                    var contact = collection.contacts[i];
                    CollisionUtil.NarrowPhaseEntitiesCheck(ref contact, fromRigidBodyComp.GetComponent(contact.entity1), fromRigidBodyComp.GetComponent(contact.entity2), 
                        fromColliderComp.GetComponent(contact.entity1), fromColliderComp.GetComponent(contact.entity2), collection);
                    collection.contacts[i] = contact;
                }
                
                // RemoveAtSwapBack moves the last contact into slot i, so i is stepped back to
                // check that slot again. With [A, X, B] and X invalid at i = 1, B moves to slot 1
                // and is checked on the next pass.
                for (int i = 0; i < collection.contacts.Length; i++)
                {
                    if (collection.contacts[i].entity1 == ECSEntity.invalid)
                    {
                        collection.contacts.RemoveAtSwapBack(i);
                        i--;
                    }
                }
            }
            
            /// <summary>
            /// Runs the narrow check on each tile contact, removes those marked with an invalid
            /// entity, and sorts the rest.
            /// </summary>
            private void NarrowPhaseTileMapCheck(TileMapContactsCollection collection, RigidbodyComp body, ColliderComp col)
            {
                int contactsLen = collection.contacts.Length;

                for (int i = 0; i < contactsLen; i++)
                {
                    var contact = collection.contacts[i];
                    CollisionUtil.NarrowPhaseTileMapCheck(ref contact, collisionTileMap, body, col,
                        collection);
                    collection.contacts[i] = contact;
                }
                
                for (int i = 0; i < collection.contacts.Length; i++)
                {
                    if (collection.contacts[i].entity == ECSEntity.invalid)
                    {
                        collection.contacts.RemoveAtSwapBack(i);
                        i--;
                    }
                }
                
                // Sorted after removal because swap-back removal changes the order.
                collection.contacts.Sort();
            }

            /// <summary>
            /// Explicit Euler step on the stored body. For example, a velocity of (2, 0) with a
            /// step of 0.02 moves the position by (0.04, 0).
            /// </summary>
            private void UpdatePosition()
            {
                var body = fromRigidBodyComp.GetComponent(entity);
                body.position += body.velocity * fixedDeltaTime;
                fromRigidBodyComp.SetComponent(entity, body, worldVersion);
            }

            /// <summary>
            /// Records the accumulated normal and tangent impulses of each surviving contact.
            /// Entity contacts are keyed by whichever entity of the pair is not the predicted one,
            /// and tile contacts by their cell.
            /// </summary>
            private void AddBackToCaches(NativeList<EntityContact> entityContacts, NativeList<TileMapContact> tileMapContacts)
            {
                int contactsLen = entityContacts.Length;
                for (int i = 0; i < contactsLen; i++)
                {
                    var entityContact = entityContacts[i];
                    var data = new ContactCachedData
                    {
                        accumulatedNormalImpulse = entityContact.accumulatedNormalImpulse,
                        accumulatedTangentImpulse = entityContact.accumulatedTangentImpulse
                    };
                    var predictedContact = new PredictedEntityContact
                    {
                        data = data,
                        other = entityContact.entity1 == entity ? entityContact.entity2 : entityContact.entity1
                    };
                    predictedEntitiesCache.Add(predictedContact);
                }
                
                contactsLen = tileMapContacts.Length;
                for (int i = 0; i < contactsLen; i++)
                {
                    var tileContact = tileMapContacts[i];
                    var data = new ContactCachedData
                    {
                        accumulatedNormalImpulse = tileContact.accumulatedNormalImpulse,
                        accumulatedTangentImpulse = tileContact.accumulatedTangentImpulse
                    };
                    var predictedContact = new PredictedTileMapContact
                    {
                        data = data,
                        tile = tileContact.cell
                    };
                    predictedTileMapCache.Add(predictedContact);
                }
            }

            private struct EntityContactsCollection : IEntityContactCollection
            {
                public ECSEntity entity;
                public NativeList<EntityContact> contacts;
                public bool usePredictedCache;
                public NativeHashMap<EntityContactKey, ContactCachedData> cache;
                public NativeList<PredictedEntityContact> predictedCache;
                
                public void AddContact(EntityContact contact)
                {
                    contacts.Add(contact);
                }

                /// <summary>
                /// In predicted mode, it searches the list linearly and accepts the pair in either
                /// order as long as the predicted entity is one of them. Otherwise, it looks up the
                /// world cache by EntityContactKey(entity1, entity2). Returns false with default
                /// data when nothing matches.
                /// </summary>
                public bool TryGetContactData(ECSEntity entity1, ECSEntity entity2, out ContactCachedData data)
                {
                    if (usePredictedCache)
                    {
                        var len = predictedCache.Length;
                        for (int i = 0; i < len; i++)
                        {
                            var predictedEntityContact = predictedCache[i];
                            if (entity == entity1 && predictedEntityContact.other == entity2
                                || entity == entity2 && predictedEntityContact.other == entity1)
                            {
                                data = predictedEntityContact.data;
                                return true;
                            }
                        }
                    }
                    else
                    {
                        return cache.TryGetValue(new EntityContactKey(entity1, entity2), out data);
                    }
                    
                    data = default;
                    return false;
                }
            }

            private struct TileMapContactsCollection : ITileMapContactCollection
            {
                public NativeList<TileMapContact> contacts;
                public bool usePredictedCache;
                public NativeHashMap<TileMapContactKey, ContactCachedData> cache;
                public NativeList<PredictedTileMapContact> predictedCache;

                public void AddContact(TileMapContact contact)
                {
                    contacts.Add(contact);
                }

                /// <summary>
                /// In predicted mode, only the tile coordinate is compared, because the list holds
                /// contacts of the predicted entity alone. Otherwise, the world cache is keyed by
                /// entity and tile.
                /// </summary>
                public bool TryGetContactData(ECSEntity entity, int2 tile, out ContactCachedData data)
                {
                    if (usePredictedCache)
                    {
                        var len = predictedCache.Length;
                        for (int i = 0; i < len; i++)
                        {
                            var predictedTileContact = predictedCache[i];
                            if (predictedTileContact.tile.Equals(tile))
                            {
                                data = predictedTileContact.data;
                                return true;
                            }
                        }
                    }
                    else
                    {
                        return cache.TryGetValue(new TileMapContactKey(entity, tile), out data);
                    }

                    data = default;
                    return false;
                }
            }
            
            private struct BodyGetterSetter : IBodyGetterSetter
            {
                public ECSEntity predictingEntity;
                public ComponentFromEntity<RigidbodyComp> bodyComp;
                public uint worldVersion;

                public RigidbodyComp GetRigidbody(ECSEntity entity)
                {
                    return bodyComp.GetComponent(entity);
                }

                /// <summary>
                /// Writes for any other entity are silently dropped, so the prediction never alters
                /// the rest of the world.
                /// </summary>
                public void SetRigidbody(ECSEntity entity, RigidbodyComp body)
                {
                    if (entity != predictingEntity)
                    {
                        return;
                    }
                    bodyComp.SetComponent(entity, body, worldVersion);
                }
            }
        }

        /// <summary>
        /// One saved contact of the predicted entity, identified only by the other entity in the
        /// pair.
        /// </summary>
        private struct PredictedEntityContact
        {
            public ECSEntity other;
            public ContactCachedData data;
        }

        /// <summary>
        /// One saved tile contact, identified only by its cell.
        /// </summary>
        private struct PredictedTileMapContact
        {
            public int2 tile;
            public ContactCachedData data;
        }
    }
}
