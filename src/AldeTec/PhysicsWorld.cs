/*
 * Wraps an ECS world as the public interface of a 2D physics simulation: it creates rigid-body
 * entities in kinematic or static form, edits their colliders, triggers and motion, and answers
 * state, tile-map and checksum queries. The constructor builds the world, its archetypes, queries,
 * systems and the two system groups, in a fixed order, then starts the world. Other jobs write
 * into the world through command, creation and destruction buffers or through a transaction, each
 * coordinated by its own dependency description. Handing out a buffer sets one of two
 * pending-flush flags, and FlushBuffers plays the buffered work back before the next Update,
 * Predict or transaction dependency query. Direct entity edits keep the partition grid in step by
 * recomputing each entity's bounds and layer mask and re-adding it to the grid.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using GGECS;
using GGECS.Systems;
using GGECS.Triggers;
using AldeTec.Collision;
using AldeTec.Misc;
using GGUtil.Containers;
using GGUtil.Misc;
using GGUtil.Serialization;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Profiling;
using bounds = GGUtil.Math.bounds;
using spinor = GGUtil.Math.spinor;
using Debug = UnityEngine.Debug;

#endregion

namespace AldeTec
{
   public class PhysicsWorld : IDisposable
   {
      // groups
      private class UpdateGroup : SystemGroup
      {
         /// <summary>
         /// Adds no behaviour of its own; it exists so the update pipeline is a distinct group type
         /// that the constructor fills with the update system followed by the entity command
         /// system.
         /// </summary>
         public UpdateGroup()
         {
         }
      }

      private class FlushGroup : SystemGroup
      {
         /// <summary>
         /// Distinct group type for playing back buffered commands; the constructor fills it with
         /// the entity command, trigger, partition grid and tile collision systems, in that order.
         /// </summary>
         public FlushGroup()
         {
         }
      }

      private class TriggerGroup : SystemGroup
      {
         /// <summary>
         /// Declares a third group type; no instance of it is created in this class.
         /// </summary>
         public TriggerGroup()
         {
         }
      }

      // collider ids
      internal const uint INVALID_COLLIDER_ID = 0u;
      /// <summary>
      /// Id given to an entity's single collision collider. INVALID_COLLIDER_ID (0) is what
      /// GetUnusedTriggerId returns when no free trigger id is found, and triggers are numbered
      /// upward from START_TRIGGER_ID, so the three ranges never overlap.
      /// </summary>
      public const uint COLLIDER_ID = 1u;
      /// <summary>
      /// First trigger id; SetColliders numbers triggers by list index, so a list of three triggers
      /// gets ids 2, 3 and 4.
      /// </summary>
      public const uint START_TRIGGER_ID = 2u;

      // ecs world
      private ECSWorld _physWorld;

      // archetypes
      private EntityArchetype _kinematicCollisionTriggersArchetype;
      /// <summary>
      /// The eight archetypes cover kinematic or static bodies, each with collider plus triggers,
      /// collider only, triggers only, or neither. CreateEntity(PhysicsEntityDesc, float2) picks
      /// one of them, and GridEntryComp is part of all but the two "none" shapes.
      /// </summary>
      private EntityArchetype _kinematicCollisionArchetype;
      private EntityArchetype _kinematicTriggersArchetype;
      private EntityArchetype _kinematicNoneArchetype;

      private EntityArchetype _staticCollisionTriggersArchetype;
      private EntityArchetype _staticCollisionArchetype;
      private EntityArchetype _staticTriggersArchetype;
      private EntityArchetype _staticNoneArchetype;

      // queries
      private DefaultEntityQuery _awakeQuery;
      /// <summary>
      /// Both the awake and asleep queries require KinematicComp and exclude StaticComp and
      /// NotSimulatingComp; they differ only on AsleepComp, so together they split the simulating
      /// kinematic bodies. GetDebugWorldState uses both, along with the static query, for its
      /// counts.
      /// </summary>
      private DefaultEntityQuery _asleepQuery;
      private DefaultEntityQuery _staticQuery;
      /// <summary>
      /// Matches every entity with a RigidbodyComp, filtered in the constructor on changes to that
      /// component; its dependency is reached through GetSyncDependency and AddSyncDependency.
      /// </summary>
      internal DefaultEntityQuery syncQuery;

      /// <summary>
      /// Built in the constructor over the same six component types as the command-buffer
      /// dependency, with a persistent allocator; it is handed to every PhysicsCommandBuffer and
      /// disposed in Dispose.
      /// </summary>
      internal UnsafeComponentCollection _componentCollection;

      // systems
      private PhysicsUpdateSystem _updateSystem;
      private PredictionSystem _predictionSystem;
      private PhysicsTriggerSystem _triggerSystem;
      /// <summary>
      /// Exposes the update system so Predict can pass its collision map and collision caches to
      /// the prediction system.
      /// </summary>
      internal PhysicsUpdateSystem updateSystem => _updateSystem;

      // groups
      private SystemGroup _updateGroup;
      /// <summary>
      /// Built through the world's CreateSystem instead of new, unlike the update group, and is run
      /// only from FlushBuffers when a normal flush is pending.
      /// </summary>
      private SystemGroup _flushGroup;

      // checksum for physics world verification
      private GGECS.Hash.ChecksumSystem _checksumSystem;

      // raycasts
      private RayCaster _rayCaster;

      // tilemap system
      private PartitionGridSystem _partitionGridSystem;
      private PhysicsTileCollisionSystem _tileCollisionSystem;

      // physics settings
      private bool _flushPredictionBuffers;
      /// <summary>
      /// Pending-flush flags set when a command, creation or destruction buffer is handed out or
      /// refreshed. FlushBuffers clears at most one of them per call, checking the prediction flag
      /// first.
      /// </summary>
      private bool _flushBuffers;

      // collection of user specified settings
      private PhysicsSettings _settings;

      /// <summary>
      /// Set to the identity matrix in the constructor and otherwise only stored and returned here.
      /// </summary>
      public Matrix4x4 presentationMatrix { get; set; }

      /// <summary>
      /// True from the end of the constructor until Dispose runs.
      /// </summary>
      public bool isValid { get; private set; }
      public RayCaster rayCaster => _rayCaster;

      public PhysicsSettings settings => _settings;
      public PhysicsSaveLoadManager saveLoadManager { get; private set; }

      /// <summary>
      /// Seconds per simulation step, computed once in the constructor as one over
      /// settings.framesPerSecond and passed to the update and prediction systems.
      /// </summary>
      public float fixedDeltaTime { get; private set; }

      // dependencies between systems and other jobs
      private DependencyDesc _cmdBufferDepDesc;  // can be read by transaction
      /// <summary>
      /// The create and destroy descriptions claim only the buffers they write, so a creation job
      /// and a destruction job do not wait on the command-buffer jobs that read the physics
      /// components.
      /// </summary>
      private DependencyDesc _createBufferDepDesc; // can be read by transaction
      private DependencyDesc _destroyBufferDepDesc; // can be read by transaction
      /// <summary>
      /// Marks structural writes and claims the tile map and partition grid with the opposite flag
      /// from the command-buffer description, so a transaction job is ordered after every job
      /// registered under the other three descriptions.
      /// </summary>
      private DependencyDesc _transactionDepDesc; // can't be read by anything else
      
      // profiling
      private CustomSampler _updateSampler;
      /// <summary>
      /// Samplers are created at the end of the constructor; no method shown here begins or ends
      /// any of them.
      /// </summary>
      private CustomSampler _flushBuffersSampler;
      private CustomSampler _predictAheadSampler;
      private CustomSampler _serializeSampler;
      private CustomSampler _deserializeSampler;

      internal ECSWorld ecsWorld => _physWorld;

      public string name => ecsWorld.name;

      /// <summary>
      /// Burst-compiled single job that writes one over the frame rate into its NativeItem. With
      /// framesPerSecond 60 the result is about 0.0166667; a rate of 0 gives positive infinity,
      /// since this is float division.
      /// </summary>
      [BurstCompile]
      private struct CalculateFixedDeltaTimeJob : IJob
      {
         public NativeItem<float> result;
         public int framesPerSecond;

         public void Execute()
         {
            result.SetValue(1.0f / framesPerSecond);
         }
      }

      /// <summary>
      /// Order matters: the update group is attached before archetypes and queries exist,
      /// fixedDeltaTime must be known before the update and prediction systems are created, and the
      /// groups are filled before StartWorld. The dependency descriptions and the component
      /// collection are set up after the world has started.
      /// </summary>
      public PhysicsWorld(string name, PhysicsSettings settings)
      {
         _settings = settings;
         presentationMatrix = Matrix4x4.identity;

         // define our world
         _physWorld = new ECSWorld(name);

         // define system groups
         _updateGroup = new UpdateGroup();
         // Only the update group is attached to the world with AddSystem; the flush group and
         // prediction system are driven by hand from FlushBuffers and Predict.
         _physWorld.AddSystem(_updateGroup);

         GetArchetypes();

         // Awake bodies: kinematic, not asleep, not static and not switched off by
         // SetIsSimulating.
         _awakeQuery = _physWorld.entityManager.CreateDefaultEntityQuery(new CompType[]
         {
            CompType.ReadOnly<KinematicComp>(),
            CompType.Exclude<AsleepComp>(),
            CompType.Exclude<StaticComp>(),
            CompType.Exclude<NotSimulatingComp>()
         });

         _asleepQuery = _physWorld.entityManager.CreateDefaultEntityQuery(new CompType[]
         {
            CompType.ReadOnly<KinematicComp>(),
            CompType.ReadOnly<AsleepComp>(),
            CompType.Exclude<StaticComp>(),
            CompType.Exclude<NotSimulatingComp>()
         });

         // Static bodies, whether or not they have colliders, minus any marked NotSimulatingComp.
         _staticQuery = _physWorld.entityManager.CreateDefaultEntityQuery(new CompType[]
         {
            CompType.ReadOnly<StaticComp>(), CompType.Exclude<NotSimulatingComp>()
         });

         syncQuery = _physWorld.entityManager.CreateDefaultEntityQuery(new CompType[]
         {
            CompType.ReadOnly<RigidbodyComp>()
         });
         // Limits syncQuery to entities whose RigidbodyComp has changed, so consumers of this
         // query skip bodies that did not move or change.
         syncQuery.FilterOnChanged<RigidbodyComp>();

         // The tile collision system is created before the update system and receives the same
         // settings object.
         _tileCollisionSystem = _physWorld.CreateSystem<PhysicsTileCollisionSystem>(settings);

         // ClearMemory makes the slot read 0 before the job runs; the TempJob allocation is freed
         // right after the value is read back.
         var deltaNative = new NativeItem<float>(Allocator.TempJob, NativeArrayOptions.ClearMemory);

         var calculateDeltaJob = new CalculateFixedDeltaTimeJob()
         {
            result = deltaNative,
            framesPerSecond = _settings.framesPerSecond
         };

         var handle = new JobHandle();
         handle = calculateDeltaJob.Schedule(handle);
         // Completing at once keeps the constructor synchronous: fixedDeltaTime must hold a value
         // before the update and prediction systems are created two lines down.
         handle.Complete();

         fixedDeltaTime = deltaNative.GetValue();
         deltaNative.Dispose();

         _updateSystem = _physWorld.CreateSystem<PhysicsUpdateSystem>(fixedDeltaTime, settings);
         _partitionGridSystem = _physWorld.CreateSystem<PartitionGridSystem>(settings);

         _checksumSystem = _physWorld.CreateSystem<GGECS.Hash.ChecksumSystem>();

         // The ray caster gets the partition grid's external data with the same true flag that
         // command buffers use.
         _rayCaster = new RayCaster(_physWorld, _partitionGridSystem.GetExternalData(true));

         // Limits the checksum system to RigidbodyComp data, so GetChecksum and GetFullChecksum
         // reflect body state only.
         _checksumSystem.CheckComponentData<RigidbodyComp>();

         // make sure all components are added to the group in the correct order
         _updateGroup.AddSystem(_updateSystem);
         // The entity command system runs after the physics update inside the update group, so
         // commands recorded during the step are applied in the same Update call.
         _updateGroup.AddSystem(_physWorld.entityCmdSystem);

         // flush group
         _triggerSystem = _physWorld.CreateSystem<PhysicsTriggerSystem>();
         _flushGroup = _physWorld.CreateSystem<FlushGroup>();
         // The entity command system is added here as well, so creation-buffer commands are played
         // back during a flush, ahead of triggers, grid updates and tile changes.
         _flushGroup.AddSystem(_physWorld.entityCmdSystem);
         _flushGroup.AddSystem(_triggerSystem);
         _flushGroup.AddSystem(_partitionGridSystem);
         _flushGroup.AddSystem(_tileCollisionSystem);

         // Created outside both groups; it runs only through Predict, StoreState and
         // RollbackState.
         _predictionSystem = _physWorld.CreateSystem<PredictionSystem>(fixedDeltaTime, _settings);

         // start the world
         _physWorld.StartWorld(true);

         // Created after StartWorld because it wraps the started world.
         saveLoadManager = new PhysicsSaveLoadManager(_physWorld);

         // setup dependency descriptions

         // command buffer dependency
         {
            // Command-buffer jobs read these six component types, the same set the component
            // collection exposes to them.
            _cmdBufferDepDesc = new DependencyDesc(
               CompType.ReadOnly<RigidbodyComp>(),
               CompType.ReadOnly<KinematicComp>(),
               CompType.ReadOnly<StaticComp>(),
               CompType.ReadOnly<ColliderComp>(),
               CompType.ReadOnly<TriggersComp>(),
               CompType.ReadOnly<SleepableComp>());

            _cmdBufferDepDesc.UsesBuffer<PhysicsTileCollisionBuffer>();
            _cmdBufferDepDesc.UsesBuffer<TriggerCommandBuffer<PhysicsTrigger>>();
            // The true flag here matches GetExternalData(true), which GetPhysicsCommandBuffer uses
            // for the grid and tile map it hands out.
            _cmdBufferDepDesc.UpdateExternalData<CollisionTileMap>(true);
            _cmdBufferDepDesc.UpdateExternalData<PartitionGrid>(true);
         }

         // create buffer dependency
         {
            _createBufferDepDesc = new DependencyDesc(CompType.ReadOnly<GridEntryComp>());
            // Creation jobs use the grid update buffer and the entity command buffer, which the
            // flush group plays back in that group's order.
            _createBufferDepDesc.UsesBuffer<UpdatePartitionGridBuffer>();
            _createBufferDepDesc.UsesBuffer<EntityCommandBuffer>();
         }

         // destroy buffer dependency
         {
            // Destruction jobs touch no components directly, only the trigger command buffer.
            _destroyBufferDepDesc = DependencyDesc.noComps;
            _destroyBufferDepDesc.UsesBuffer<TriggerCommandBuffer<PhysicsTrigger>>();
         }

         // transaction dependency
         {
            _transactionDepDesc = DependencyDesc.noComps;
            // Marks the transaction as changing world structure, in addition to its claims on the
            // tile map and grid.
            _transactionDepDesc.writesToStructure = true;
            _transactionDepDesc.UpdateExternalData<CollisionTileMap>(false);
            _transactionDepDesc.UpdateExternalData<PartitionGrid>(false);
         }

         _componentCollection = _physWorld.entityManager.GetComponentCollection(new[]
         {
            CompType.ReadOnly<RigidbodyComp>(),
            CompType.ReadOnly<KinematicComp>(),
            CompType.ReadOnly<StaticComp>(),
            CompType.ReadOnly<ColliderComp>(),
            CompType.ReadOnly<TriggersComp>(),
            CompType.ReadOnly<SleepableComp>()
         }, Allocator.Persistent);

         // Set only after every system, description and collection above exists; Dispose sets it
         // back to false.
         isValid = true;

         _updateSampler = CustomSampler.Create("PhysicsWorld.Update", false);
         _flushBuffersSampler = CustomSampler.Create("PhysicsWorld.FlushBuffers", false);
         _predictAheadSampler = CustomSampler.Create("PhysicsWorld.PredictAhead", false);
         _serializeSampler = CustomSampler.Create("PhysicsWorld.Serialize", false);
         _deserializeSampler = CustomSampler.Create("PhysicsWorld.Deserialize", false);
      }

      public void Update()
      {
         // FlushBuffers must come first so that commands recorded since the last step are applied
         // before the step runs.
         try
         {
            FlushBuffers();
            _updateGroup.Update();
         }
         finally
         {
         }
      }

      public void Predict()
      {
         try
         {
         // Flushes first, so pending prediction or normal buffers are applied before the
         // prediction step. The prediction system then reads the update system's collision map and
         // both collision caches instead of building its own.
         FlushBuffers();
         _predictionSystem.Predict(_updateSystem.collisionMap, updateSystem.entityCollisionSystem.cache,
            updateSystem.tileMapCollisionSystem.cache);
         }
         finally
         {
         }
      }

      public void FlushBuffers()
      {
         try
         {
            // A pending prediction flush wins: when both flags are set, only the prediction
            // buffers are flushed and _flushBuffers stays set until the next call.
            if (_flushPredictionBuffers)
            {
               // Prediction buffers go straight to the trigger and tile systems, without running
               // the rest of the flush group.
               _triggerSystem.OnPredictTriggers();
               _tileCollisionSystem.OnPredictBuffer();
               _flushPredictionBuffers = false;
            }
            else if (_flushBuffers)
            {
               // Runs the whole flush group: entity commands, triggers, partition grid, then tile
               // collision.
               _flushGroup.Update();
               _flushBuffers = false;
            }
         }
         finally
         {
         }
      }

      // can be called from main thread to lock/unlock the dependency execution
      public void SetDependencyLock(bool locked)
      {
         // Passes the lock state straight to the ECS world, which coordinates the jobs registered
         // through the dependency descriptions.
         _physWorld.SetDependencyLock(locked);
      }

      // state manipulation
      public void StoreState()
      {
         // Saves and restores go through the prediction system only, the same system Predict
         // drives.
         _predictionSystem.StoreState();
      }

      public void RollbackState()
      {
         _predictionSystem.RollbackState();
      }

      public void SetPredictingEntity(PhysicsEntity entity)
      {
         // The same entity is given to both the prediction and trigger systems, so prediction and
         // trigger prediction track the same body.
         _predictionSystem.SetPredictingEntity(entity.ecsEntity);
         _triggerSystem.SetPredictingEntity(entity.ecsEntity);
      }

      public PhysicsEntity GetPredictingEntity()
      {
         // Wraps whatever entity the prediction system currently holds; no validity check is done
         // here.
         return new PhysicsEntity(_predictionSystem.GetPredictingEntity());
      }

      public void CompleteAllJobs()
      {
         _physWorld.CompleteAllJobs();
      }

      // collision layering
      public void SetLayerCollision(int layer1, int layer2, bool collision)
      {
         // Completing every job first means no scheduled physics job is running while the layer
         // collision table changes.
         _physWorld.CompleteAllJobs();
         _updateSystem.SetLayerCollision(layer1, layer2, collision);
      }

      public void SetLayerCollisionMask(int layer, int layerMask)
      {
         _physWorld.CompleteAllJobs();
         _updateSystem.SetLayerCollisionMask(layer, layerMask);
      }

      /// <summary>
      /// With cached false, the returned buffer marks the matching flush flag so the next
      /// FlushBuffers plays it back. With cached true no flag is set, and the caller must call
      /// UpdatePhysicsCommandBuffer before reusing it.
      /// </summary>
      public PhysicsCommandBuffer GetPhysicsCommandBuffer(bool forPrediction, bool cached)
      {
         if (!cached)
         {
            if (forPrediction) _flushPredictionBuffers = true;
            else _flushBuffers = true;
         }

         return new PhysicsCommandBuffer()
         {
            grid = _partitionGridSystem.GetExternalData(true),
            tileMap = _tileCollisionSystem.GetExternalData(true),

            componentCollection = _componentCollection,
            // systems data
            physTriggerBuffer = _triggerSystem.GetBuffer(),
            tileCollisionBuffer = _tileCollisionSystem.GetBuffer()
         };
      }

      /// <summary>
      /// Always marks a flush, then refreshes the trigger and tile buffers held in the caller's
      /// struct in place; grid, tile map and component collection are left as they were.
      /// </summary>
      public void UpdatePhysicsCommandBuffer(ref PhysicsCommandBuffer buffer, bool forPrediction)
      {
         if (forPrediction) _flushPredictionBuffers = true;
         else _flushBuffers = true;

         _triggerSystem.UpdateBuffer(ref buffer.physTriggerBuffer);
         _tileCollisionSystem.UpdateBuffer(ref buffer.tileCollisionBuffer);
      }

      public PhysicsCreationBuffer GetPhysicsCreationBuffer(bool cached)
      {
         // Captures the current world version, so a cached creation buffer can be brought up to
         // date later by UpdatePhysicsCreationBuffer.
         var buffer = new PhysicsCreationBuffer()
         {
            gridEntryHandle = _physWorld.entityManager.GetComponentFromEntity<GridEntryComp>(true),
            entityBuffer = _physWorld.entityCmdSystem.GetBuffer(),
            updateGridBuffer = _partitionGridSystem.GetBuffer(),
            worldVersion = _physWorld.entityManager.worldVersion
         };

         // The OR only ever sets the flag: a cached request leaves an already pending flush in
         // place, and an uncached one marks it.
         _flushBuffers |= !cached;

         return buffer;
      }

      public void UpdatePhysicsCreationBuffer(ref PhysicsCreationBuffer buffer)
      {
         _flushBuffers = true;

         _physWorld.entityCmdSystem.UpdateBuffer(ref buffer.entityBuffer);
         _partitionGridSystem.UpdateBuffer(ref buffer.updateGridBuffer);
         // Refreshing the stored world version after renewing the buffers keeps the buffer tied to
         // the world's current structure.
         buffer.worldVersion = _physWorld.entityManager.worldVersion;
      }

      public PhysicsDestructionBuffer GetPhysicsDestructionBuffer(bool cached)
      {
         var buffer = new PhysicsDestructionBuffer()
         {
            physTriggerBuffer = _triggerSystem.GetBuffer()
         };
         // Same rule as the creation buffer: only an uncached request marks the normal flush.
         _flushBuffers |= !cached;

         return buffer;
      }

      public void UpdatePhysicsDestructionBuffer(ref PhysicsDestructionBuffer buffer)
      {
         // Refreshing a cached destruction buffer always marks a normal flush.
         _flushBuffers = true;

         _triggerSystem.UpdateBuffer(ref buffer.physTriggerBuffer);
      }

      public PhysicsTransaction GetPhysicsTransaction()
      {
         // The transaction is fetched without a dependency; callers are expected to order their
         // job with Get or CollectPhysicsTransactionDependencies. The grid and tile map are taken
         // with the false flag.
         return new PhysicsTransaction()
         {
            transaction = _physWorld.GetTransactionNoDependency(),
            grid = _partitionGridSystem.GetExternalData(false),
            tileMap = _tileCollisionSystem.GetExternalData(false)
         };
      }

      public void UpdatePhysicsTransaction(ref PhysicsTransaction transaction)
      {
         // Stamps the transaction with the world's current version, so one transaction struct can
         // be reused across structural changes.
         transaction.transaction.UpdateVersion(_physWorld.entityManager.worldVersion);
      }

      public JobHandle GetPhysicsCommandBufferDependency()
      {
         // The next four methods query, collect, register and complete jobs under the
         // command-buffer description; the creation, destruction and transaction groups below
         // repeat this pattern with their own descriptions.
         return _physWorld.GetDependency(_cmdBufferDepDesc);
      }

      public void CollectPhysicsCommandBufferDependencies(NativeList<JobHandle> handles)
      {
         _physWorld.CollectDependencies(handles, _cmdBufferDepDesc);
      }

      public void AddPhysicsCommandBufferDependency(JobHandle handle)
      {
         // Registering a job here makes later work that conflicts with the command-buffer
         // description wait for it.
         _physWorld.AddDependency(handle, _cmdBufferDepDesc);
      }

      public void CompletePhysicsCommandBufferDependencies()
      {
         // Blocks the calling thread until every job under the command-buffer description has
         // finished.
         _physWorld.CompleteDependencies(_cmdBufferDepDesc);
      }

      public void CollectPhysicsCreationBufferDependencies(NativeList<JobHandle> handles)
      {
         // Adds the creation-related handles to the caller's list instead of combining them into
         // one handle.
         _physWorld.CollectDependencies(handles, _createBufferDepDesc);
      }

      public JobHandle GetPhysicsCreationBufferDependency()
      {
         return _physWorld.GetDependency(_createBufferDepDesc);
      }
      
      public void AddPhysicsCreationBufferDependency(JobHandle handle)
      {
         // Registers a creation job so that the flush group, which plays back the entity command
         // and grid update buffers, waits for it.
         _physWorld.AddDependency(handle, _createBufferDepDesc);
      }

      public void CompletePhysicsCreationBufferDependency()
      {
         // Completes jobs under the creation description, for example before reading the entity
         // command buffer on the main thread.
         _physWorld.CompleteDependencies(_createBufferDepDesc);
      }
      
      public void CollectPhysicsDestructionBufferDependencies(NativeList<JobHandle> handles)
      {
         // Destruction jobs are tracked only through the trigger command buffer named in their
         // description.
         _physWorld.CollectDependencies(handles, _destroyBufferDepDesc);
      }

      public JobHandle GetPhysicsDestructionBufferDependency()
      {
         return _physWorld.GetDependency(_destroyBufferDepDesc);
      }
      
      public void AddPhysicsDestructionBufferDependency(JobHandle handle)
      {
         // Registers a destruction job against the trigger command buffer it writes.
         _physWorld.AddDependency(handle, _destroyBufferDepDesc);
      }

      public void CompletePhysicsDestructionBufferDependencies()
      {
         // Blocks until all jobs under the destruction description have finished.
         _physWorld.CompleteDependencies(_destroyBufferDepDesc);
      }

      public void CollectPhysicsTransactionDependencies(NativeList<JobHandle> handles)
      {
         // Flushing first turns pending buffered commands into real world changes, so the
         // collected handles include the jobs those changes started before the transaction runs.
         FlushBuffers();
         _physWorld.CollectDependencies(handles, _transactionDepDesc);
      }

      public JobHandle GetPhysicsTransactionDependency()
      {
         // Same flush-then-query order as CollectPhysicsTransactionDependencies, returning a
         // single combined handle.
         FlushBuffers();
         return _physWorld.GetDependency(_transactionDepDesc);
      }
      
      public void AddPhysicsTransactionDependency(JobHandle handle)
      {
         // The handle goes to the world and to the trigger, tile collision and partition grid
         // systems separately, so each waits for the transaction job before touching its own
         // buffers or external data.
         _physWorld.AddTransactionDependency(handle);
         _triggerSystem.AddDependency(handle);
         _tileCollisionSystem.AddDependency(handle);
         _partitionGridSystem.AddDependency(handle);
      }
      
      public void CompletePhysicsTransactionDependencies()
      {
         // Completes under the transaction description only; handles given to the three systems in
         // AddPhysicsTransactionDependency are not completed here.
         _physWorld.CompleteDependencies(_transactionDepDesc);
      }

      internal JobHandle GetSyncDependency()
      {
         // Read-only dependency on RigidbodyComp, for sync jobs that read body state through
         // syncQuery.
         return _physWorld.compDepManager.GetDependency<RigidbodyComp>(true);
      }

      internal void AddSyncDependency(JobHandle handle)
      {
         // Registers a read-only RigidbodyComp job, so later writers of that component wait for
         // it.
         _physWorld.compDepManager.AddDependency<RigidbodyComp>(handle, true);
      }

      public JobHandle GetContactsDataDependency(bool readOnly)
      {
         // The readOnly flag selects between reader and writer tracking for the contact database.
         return _physWorld.externalDataDepManager.GetDependency<PhysicsContactDatabase>(readOnly);
      }

      public void AddContactsDataDependency(JobHandle handle, bool readOnly)
      {
         _physWorld.externalDataDepManager.AddDependency<PhysicsContactDatabase>(handle, readOnly);
      }

      public void CompleteContactsDataDependencies(bool readOnly)
      {
         // Completes only what GetContactsDataDependency returns for the given flag.
         GetContactsDataDependency(readOnly).Complete();
      }

      /// <summary>
      /// Has an empty body, so calls to it do nothing.
      /// </summary>
      public void VerifyReadyForSerialization()
      {
      }

      /// <summary>
      /// invMass is one over mass, so a mass of 4 gives 0.25 and a mass of 0 gives positive
      /// infinity. The rest of the description is passed through unchanged and isKinematic is
      /// forced on.
      /// </summary>
      public PhysicsEntity CreateKinematicEntity(float2 position, float mass, float drag, float friction,
         ColliderData collisionData, ValueTypeList4<ColliderData> triggerDatas, bool isSleepable)
      {
         var desc = new PhysicsEntityDesc()
         {
            invMass = 1.0f / mass,
            drag = drag,
            friction = friction,
            collisionData = collisionData,
            triggerDatas = triggerDatas,
            isSleepable = isSleepable,
            isKinematic = true
         };

         return CreateEntity(desc, position);
      }

      /// <summary>
      /// Static bodies get invMass 0, no drag and never become sleepable, whatever the caller would
      /// otherwise need.
      /// </summary>
      public PhysicsEntity CreateStaticEntity(float2 position, float friction, ColliderData collisionData,
         ValueTypeList4<ColliderData> triggerDatas)
      {
         var desc = new PhysicsEntityDesc()
         {
            invMass = 0.0f,
            drag = 0.0f,
            friction = friction,
            collisionData = collisionData,
            triggerDatas = triggerDatas,
            isSleepable = false,
            isKinematic = false
         };
         return CreateEntity(desc, position);
      }

      /// <summary>
      /// Forwards the unsafe form held inside the managed description.
      /// </summary>
      public PhysicsEntity CreateEntity(NativeCreatePhysicsEntityDesc desc)
      {
         return CreateEntity(desc.unsafeDesc);
      }
      
      public PhysicsEntity CreateEntity(UnsafeNativeCreatePhysicsEntityDesc desc)
      {
         // The creation description is allocated with Temp and disposed as soon as the entity
         // exists, so it never outlives this call.
         var createDesc = desc.GetCreateEntityDesc(Allocator.Temp);
         var ecsEntity = _physWorld.entityManager.CreateEntity(createDesc);
         createDesc.Dispose();

         return new PhysicsEntity(ecsEntity);
      }      

      /// <summary>
      /// The archetype is chosen on three questions: kinematic or static, a collider of any type
      /// other than None, and at least one trigger. For example, a kinematic body with a Box
      /// collider and two triggers gets _kinematicCollisionTriggersArchetype.
      /// </summary>
      public PhysicsEntity CreateEntity(PhysicsEntityDesc desc, float2 position)
      {
         EntityArchetype archetype;
         if (desc.isKinematic)
         {
            if (desc.collisionData.type != ColliderType.None)
            {
               if (desc.triggerDatas.Count > 0)
                  archetype = _kinematicCollisionTriggersArchetype;
               else
                  archetype = _kinematicCollisionArchetype;
            }
            else
            {
               if (desc.triggerDatas.Count > 0)
                  archetype = _kinematicTriggersArchetype;
               else
                  archetype = _kinematicNoneArchetype;
            }
         }
         else
         {
            if (desc.collisionData.type != ColliderType.None)
            {
               if (desc.triggerDatas.Count > 0)
                  archetype = _staticCollisionTriggersArchetype;
               else
                  archetype = _staticCollisionArchetype;
            }
            else
            {
               if (desc.triggerDatas.Count > 0)
                  archetype = _staticTriggersArchetype;
               else
                  archetype = _staticNoneArchetype;
            }
         }

         // The entity is created with its final component set, so the SetComponent calls below
         // fill components that already exist and no extra structural change is needed.
         var ecsEntity = _physWorld.entityManager.CreateEntity(archetype);

         // invMass is forced to 0 for static bodies, even if the description holds another value.
         var rigidBody = new RigidbodyComp()
         {
            invMass = desc.isKinematic ? desc.invMass : 0.0f,
            friction = desc.friction,
            position = position
         };

         _physWorld.entityManager.SetComponent(ecsEntity, rigidBody);

         // setting up colliders
         SetColliders(ecsEntity, desc.collisionData, desc.triggerDatas);

         // set kinematics if we need
         if (desc.isKinematic)
         {
            var kinematics = new KinematicComp()
            {
               drag = desc.drag
            };
            _physWorld.entityManager.SetComponent(ecsEntity, kinematics);

            // set sleepable if we need
            if (desc.isSleepable)
            {
               // SleepableComp is the only component added after creation, since no archetype
               // includes it.
               _physWorld.entityManager.AddComponent<SleepableComp>(ecsEntity);
            }
         }

         return new PhysicsEntity(ecsEntity);
      }

      /// <summary>
      /// Writes the collider with id COLLIDER_ID and the triggers with ids counting up from
      /// START_TRIGGER_ID in list order, then calls RecalculateBounds. The caller's archetype must
      /// already hold ColliderComp or TriggersComp, since SetComponent is used, not AddComponent.
      /// </summary>
      private void SetColliders(ECSEntity ecsEntity, ColliderData collisionData, ValueTypeList4<ColliderData> triggerDatas)
      {
         // Set up collision first and then triggers
         if (collisionData.type != ColliderType.None)
         {
            var collider = new ColliderComp { id = COLLIDER_ID, type = collisionData.type, layer = collisionData.layer, size = collisionData.size, rotation = collisionData.rotation };
            _physWorld.entityManager.SetComponent(ecsEntity, collider);
         }

         var triggerDataCount = triggerDatas.Count;
         if (triggerDataCount > 0)
         {
            // Built locally and written once at the end, so the stored component holds every
            // trigger in one write.
            var triggersComp = new TriggersComp();

            for (var i = 0; i < triggerDataCount; i++)
            {
               var triggerData = triggerDatas[i];
               var trigger = new ColliderComp
               {
                  id = START_TRIGGER_ID + (uint)i, type = triggerData.type, layer = triggerData.layer, size = triggerData.size, rotation = triggerData.rotation
               };
               triggersComp.triggers.Add(trigger);
            }

            _physWorld.entityManager.SetComponent(ecsEntity, triggersComp);
         }

         // Computes the combined bounds and layer mask and inserts the entity into the grid; an
         // entity with neither collider nor triggers loses its GridEntryComp here.
         RecalculateBounds(ecsEntity);
      }

      public void DestroyEntity(PhysicsEntity entity)
      {
         // VerifyEntity and the other Verify methods are marked Conditional, so their calls,
         // arguments included, are left out unless ENABLE_GG_SAFETY_CHKS is defined.
         VerifyEntity(entity);

         var ecsEntity = entity.ecsEntity;

         // remove from grid
         if (_physWorld.entityManager.HasComponent<GridEntryComp>(ecsEntity))
         {
            var gridEntryComp = _physWorld.entityManager.GetComponent<GridEntryComp>(ecsEntity);
            var grid = _partitionGridSystem.GetExternalData(false);
            grid.RemoveFromGrid(ecsEntity, gridEntryComp.entry);
         }

         _physWorld.entityManager.DestroyEntity(ecsEntity);
      }

      /// <summary>
      /// Always returns COLLIDER_ID, since an entity holds at most one collision collider.
      /// </summary>
      public uint AddCollisionCollider(PhysicsEntity entity, ColliderData colliderData)
      {
         VerifyEntity(entity);

         var ecsEntity = entity.ecsEntity;

         var collider = new ColliderComp
         {
            id = COLLIDER_ID,
            type = colliderData.type,
            layer = colliderData.layer,
            size = colliderData.size,
            rotation = colliderData.rotation
         };

         // The component is added first so that the following SetComponent has a target; the
         // entity is expected not to have a ColliderComp yet.
         _physWorld.entityManager.AddComponent<ColliderComp>(ecsEntity);
         _physWorld.entityManager.SetComponent(ecsEntity, collider);
         // Bounds are recomputed after the new collider is in place, so the grid entry covers it
         // together with any triggers.
         RecalculateBounds(ecsEntity);

         // wake up the entity so it is moved in the grid
         if (_physWorld.entityManager.HasComponent<AsleepComp>(ecsEntity))
         {
            // Waking is needed because, as the comment above says, a sleeping entity is not moved
            // in the grid.
            _physWorld.entityManager.RemoveComponent<AsleepComp>(ecsEntity);
         }

         return collider.id;
      }

      public bool HasCollisionCollider(PhysicsEntity entity)
      {
         VerifyEntity(entity);

         var ecsEntity = entity.ecsEntity;
         return _physWorld.entityManager.HasComponent<ColliderComp>(ecsEntity);
      }

      public ColliderData GetCollisionCollider(PhysicsEntity entity)
      {
         VerifyEntity(entity);

         var ecsEntity = entity.ecsEntity;
         // Without safety checks, this check compiles away and GetComponent is called with no
         // guard.
         VerifyHasColliderComp(entity);
         var collider = _physWorld.entityManager.GetComponent<ColliderComp>(ecsEntity);
         return new ColliderData
         {
            type = collider.type,
            layer = collider.layer,
            size = collider.size,
            rotation = collider.rotation
         };
      }

      /// <summary>
      /// Skips VerifyEntity and reports a missing collider by returning false. colliderData is
      /// still reset to a new default value on that path.
      /// </summary>
      public bool TryGetCollisionCollider(PhysicsEntity entity, out ColliderData colliderData)
      {
         var ecsEntity = entity.ecsEntity;

         colliderData = new ColliderData();
         if (!_physWorld.entityManager.TryGetComponent<ColliderComp>(ecsEntity, out var colliderComp))
            return false;
         colliderData.type = colliderComp.type;
         colliderData.layer = colliderComp.layer;
         colliderData.size = colliderComp.size;
         colliderData.rotation = colliderComp.rotation;
         return true;
      }

      public void UpdateCollisionCollider(PhysicsEntity entity, uint colliderId, ColliderData colliderData)
      {
         // Setting the type to None is treated as a request to remove the collider.
         if (colliderData.type == ColliderType.None)
         {
            RemoveCollisionCollider(entity, colliderId);
            return;
         }

         VerifyEntity(entity);
         var ecsEntity = entity.ecsEntity;

         // Only shape fields are replaced; the collider keeps its existing id.
         var collider = _physWorld.entityManager.GetComponent<ColliderComp>(ecsEntity);
         collider.type = colliderData.type;
         collider.layer = colliderData.layer;
         collider.size = colliderData.size;
         collider.rotation = colliderData.rotation;

         _physWorld.entityManager.SetComponent(ecsEntity, collider);
         // Bounds change with size and rotation, so the grid entry is rebuilt before the body is
         // woken.
         RecalculateBounds(ecsEntity);

         if (_physWorld.entityManager.HasComponent<AsleepComp>(ecsEntity))
         {
            _physWorld.entityManager.RemoveComponent<AsleepComp>(ecsEntity);
         }
      }

      public void RemoveCollisionCollider(PhysicsEntity entity, uint colliderId)
      {
         VerifyEntity(entity);
         var ecsEntity = entity.ecsEntity;

         VerifyHasColliderComp(entity);
         var collider = _physWorld.entityManager.GetComponent<ColliderComp>(ecsEntity);

         // After removal, RecalculateBounds keeps the grid entry only if triggers remain;
         // otherwise GridEntryComp is dropped.
         _physWorld.entityManager.RemoveComponent<ColliderComp>(ecsEntity);
         RecalculateBounds(ecsEntity);

         if (_physWorld.entityManager.HasComponent<AsleepComp>(ecsEntity))
         {
            _physWorld.entityManager.RemoveComponent<AsleepComp>(ecsEntity);
         }
      }

      /// <summary>
      /// Returns the new trigger's id, which UpdateTrigger and RemoveTrigger later use to find it.
      /// </summary>
      public uint AddTrigger(PhysicsEntity entity, ColliderData triggerData)
      {
         VerifyEntity(entity);

         var ecsEntity = entity.ecsEntity;

         if (!_physWorld.entityManager.HasComponent<TriggersComp>(ecsEntity))
         {
            // Ensures the component exists before reading it, so an entity with no triggers can
            // receive its first one.
            _physWorld.entityManager.AddComponent<TriggersComp>(ecsEntity);
         }

         var triggersComp = _physWorld.entityManager.GetComponent<TriggersComp>(ecsEntity);
         // Enforces at most four triggers when safety checks are on; without them, the limit is
         // left to the list type.
         VerifyTriggersNotFull(entity);

         var trigger = new ColliderComp
         {
            id = GetUnusedTriggerId(triggersComp),
            type = triggerData.type,
            layer = triggerData.layer,
            size = triggerData.size,
            rotation = triggerData.rotation
         };

         triggersComp.triggers.Add(trigger);
         // The edited component is written back with SetComponent; the new trigger is not stored
         // without this line.
         _physWorld.entityManager.SetComponent(ecsEntity, triggersComp);

         RecalculateBounds(ecsEntity);
         return trigger.id;
      }

      /// <summary>
      /// Collects the ids in use and returns the lowest free START_TRIGGER_ID + i for i below the
      /// list's MaxSize. With ids 2, 3 and 5 in use it returns 4; with no triggers it returns 2; if
      /// every slot is taken it returns 0, which is INVALID_COLLIDER_ID.
      /// </summary>
      private uint GetUnusedTriggerId(TriggersComp triggersComp)
      {
         uint id = 0;

         // if there are other triggers
         if (triggersComp.triggers.Count > 0)
         {
            // grab ids of all existing triggers
            var set = new HashSet<uint>();
            for (var t = 0; t < triggersComp.triggers.Count; t++)
            {
               var collider = triggersComp.triggers[t];
               set.Add(collider.id);
            }

            // go through each id in order until we find a unique one
            for (uint i = 0; i < triggersComp.triggers.MaxSize; i++)
            {
               var trigId = START_TRIGGER_ID + i;
               if (!set.Contains(trigId))
               {
                  id = trigId;
                  break;
               }
            }
         }
         else
         {
            // no other triggers so just use we just use default id for the first one
            id = START_TRIGGER_ID;
         }

         return id;
      }

      /// <summary>
      /// Fills triggerIds in the same order as the returned list, so index i in both refers to one
      /// trigger.
      /// </summary>
      public ValueTypeList4<ColliderData> GetTriggers(PhysicsEntity entity, out ValueTypeList4<uint> triggerIds)
      {
         VerifyEntity(entity);

         triggerIds = new ValueTypeList4<uint>();
         var ecsEntity = entity.ecsEntity;
         var retTriggers = new ValueTypeList4<ColliderData>();
         
         if (!_physWorld.entityManager.TryGetComponent<TriggersComp>(ecsEntity, out var triggersComp))
         {
            // An entity without TriggersComp gets an empty list and an empty id list, not an
            // exception.
            return default;
         }

         for (var i = 0; i < triggersComp.triggers.Count; i++)
         {
            var collider = triggersComp.triggers[i];
            retTriggers.Add(new ColliderData
            {
               type = collider.type,
               layer = collider.layer,
               size = collider.size,
               rotation = collider.rotation
            });
            triggerIds.Add(collider.id);
         }

         return retTriggers;
      }

      public void UpdateTrigger(PhysicsEntity entity, uint triggerId, ColliderData triggerData)
      {
         // if setting to type none, remove it instead
         if (triggerData.type == ColliderType.None)
         {
            RemoveTrigger(entity, triggerId);
            return;
         }

         // No VerifyEntity call happens here, so an invalid entity is only caught by GetComponent
         // itself.
         var ecsEntity = entity.ecsEntity;

         var triggersComp = _physWorld.entityManager.GetComponent<TriggersComp>(ecsEntity);
         var count = triggersComp.triggers.Count;

         var triggerIndex = -1;
         // The loop does not break, so if two triggers ever shared an id, the last one would be
         // edited.
         for (var i = 0; i < count; i++)
         {
            if (triggersComp.triggers[i].id == triggerId)
            {
               triggerIndex = i;
            }
         }

         if (triggerIndex == -1)
         {
            // Thrown whether or not safety checks are on, since it is a plain throw rather than a
            // Conditional method.
            throw new InvalidTriggerIdException(entity, triggerId);
         }

         var trigger = triggersComp.triggers[triggerIndex];
         trigger.type = triggerData.type;
         trigger.layer = triggerData.layer;
         trigger.size = triggerData.size;
         trigger.rotation = triggerData.rotation;

         // The edited copy of the trigger is written back into the list before the whole component
         // is stored.
         triggersComp.triggers[triggerIndex] = trigger;

         _physWorld.entityManager.SetComponent(ecsEntity, triggersComp);
         RecalculateBounds(ecsEntity);
      }

      public void RemoveTrigger(PhysicsEntity entity, uint triggerId)
      {
         var ecsEntity = entity.ecsEntity;

         // Like UpdateTrigger, this reads TriggersComp without calling VerifyEntity first.
         var triggersComp = _physWorld.entityManager.GetComponent<TriggersComp>(ecsEntity);
         var foundIndex = -1;
         var count = triggersComp.triggers.Count;
         for (var i = 0; i < count; i++)
         {
            if (triggersComp.triggers[i].id == triggerId)
            {
               foundIndex = i;
               break;
            }
         }

         if (foundIndex == -1)
         {
            throw new InvalidTriggerIdException(entity, triggerId);
         }

         // remove it
         triggersComp.triggers.RemoveAt(foundIndex);

         // Removing the component once the list is empty lets RecalculateBounds and
         // TryGetComponent treat the entity as having no triggers.
         if (triggersComp.triggers.Count == 0)
         {
            _physWorld.entityManager.RemoveComponent<TriggersComp>(ecsEntity);
         }
         else
         {
            _physWorld.entityManager.SetComponent(ecsEntity, triggersComp);
         }

         // Rebuilds the grid entry, and drops GridEntryComp entirely if neither collider nor
         // triggers remain.
         RecalculateBounds(ecsEntity);
      }

      /// <summary>
      /// Recomputes the union of collider and trigger bounds at the body's position and the OR of
      /// their layer bits, then moves the grid entry. The entity is always removed from the grid
      /// first and re-added only when it still has colliders.
      /// </summary>
      private void RecalculateBounds(ECSEntity ecsEntity)
      {
         var bounds = new bounds();
         var layerMask = 0;
         // Byte.MaxValue marks "no collision collider"; it is passed to AddToGrid as the collision
         // layer for trigger-only bodies.
         byte collisionLayer = Byte.MaxValue;
         var hasColliders = false;
         var rigidbody = _physWorld.entityManager.GetComponent<RigidbodyComp>(ecsEntity);

         // remove from grid
         var grid = _partitionGridSystem.GetExternalData(false);
         if (_physWorld.entityManager.TryGetComponent<GridEntryComp>(ecsEntity, out var gridEntry))
         {
            // The old entry is removed before the new one is added, so the entity is never in the
            // grid twice.
            grid.RemoveFromGrid(ecsEntity, gridEntry.entry);
         }

         if (_physWorld.entityManager.TryGetComponent<ColliderComp>(ecsEntity, out var colliderComp))
         {
            hasColliders = true;
            bounds = colliderComp.CalculateBounds(rigidbody.position);
            // Each layer becomes one bit: a collider on layer 3 gives mask 8.
            layerMask = 1 << colliderComp.layer;
            collisionLayer = colliderComp.layer;
         }

         if (_physWorld.entityManager.TryGetComponent<TriggersComp>(ecsEntity, out var triggersComp))
         {
            hasColliders = true;

            var triggerCount = triggersComp.triggers.Count;

            for (var i = 0; i < triggerCount; i++)
            {
               var triggerComp = triggersComp.triggers[i];

               // With no collision collider, the first trigger starts the bounds instead of
               // growing the default bounds; after that, each trigger is encapsulated.
               if (i == 0 && collisionLayer == Byte.MaxValue)
               {
                  bounds = triggerComp.CalculateBounds(rigidbody.position);
               }
               else
               {
                  bounds.Encapsulate(triggerComp.CalculateBounds(rigidbody.position));
               }

               // Trigger layers are ORed in, so a collider on layer 3 with triggers on layers 1
               // and 3 gives mask 0b1010, which is 10.
               layerMask |= 1 << triggerComp.layer;
            }
         }

         // add to grid at new position
         if (hasColliders)
         {
            if (!_physWorld.entityManager.HasComponent<GridEntryComp>(ecsEntity))
            {
               // A body created from a "none" archetype has no GridEntryComp, so it is added the
               // first time the body gains a collider or trigger.
               _physWorld.entityManager.AddComponent<GridEntryComp>(ecsEntity);
            }

            var newGridEntry = new GridEntryComp();
            // The collision layer goes in separately from the mask, so the grid can tell the
            // collision collider's layer apart from trigger layers.
            newGridEntry.entry = grid.AddToGrid(ecsEntity, layerMask, collisionLayer, bounds);

            _physWorld.entityManager.SetComponent(ecsEntity, newGridEntry);
         }
         else
         {
            if (_physWorld.entityManager.HasComponent<GridEntryComp>(ecsEntity))
            {
               // Drops the grid component once the entity has nothing left to place in the grid.
               _physWorld.entityManager.RemoveComponent<GridEntryComp>(ecsEntity);
            }
         }
      }

      /// <summary>
      /// Force accumulates: two calls with (1, 0) and (2, 0) leave (3, 0) stored on KinematicComp
      /// until the update system uses it.
      /// </summary>
      public void AddForce(PhysicsEntity entity, float2 force)
      {
         VerifyEntity(entity);
         var ecsEntity = entity.ecsEntity;

         if (_physWorld.entityManager.HasComponent<StaticComp>(ecsEntity))
         {
            // Static bodies are skipped with a warning instead of an exception.
            Debug.LogWarning("Trying to set force on static entity, ignoring!");
            return;
         }

         var kinematic = _physWorld.entityManager.GetComponent<KinematicComp>(ecsEntity);
         kinematic.force += force;

         _physWorld.entityManager.SetComponent(ecsEntity, kinematic);

         if (_physWorld.entityManager.HasComponent<AsleepComp>(ecsEntity))
         {
            // Waking ensures the awake query, and so the update, picks up the new force.
            _physWorld.entityManager.RemoveComponent<AsleepComp>(ecsEntity);
         }
      }

      /// <summary>
      /// Updates the stored position, then moves the grid entry to the bounds at the new position.
      /// Entities without GridEntryComp only get the position change.
      /// </summary>
      public void SetPosition(PhysicsEntity entity, float2 position)
      {
         VerifyEntity(entity);
         var ecsEntity = entity.ecsEntity;

         var rigidbody = _physWorld.entityManager.GetComponent<RigidbodyComp>(ecsEntity);
         rigidbody.position = position;

         _physWorld.entityManager.SetComponent(ecsEntity, rigidbody);

         // change position in grid
         var grid = _partitionGridSystem.GetExternalData(false);

         if (_physWorld.entityManager.TryGetComponent<GridEntryComp>(ecsEntity, out var gridEntry))
         {
            // Same bounds and mask rules as RecalculateBounds, but the existing grid entry is
            // reused instead of being added or removed.
            var bounds = new bounds();
            var layerMask = 0;
            byte collisionLayer = Byte.MaxValue;

            if (_physWorld.entityManager.TryGetComponent<ColliderComp>(ecsEntity, out var colliderComp))
            {
               bounds = colliderComp.CalculateBounds(rigidbody.position);
               layerMask = 1 << colliderComp.layer;
               collisionLayer = colliderComp.layer;
            }

            if (_physWorld.entityManager.TryGetComponent<TriggersComp>(ecsEntity, out var triggersComp))
            {
               var triggerCount = triggersComp.triggers.Count;
               for (var i = 0; i < triggerCount; i++)
               {
                  var triggerComp = triggersComp.triggers[i];
                  if (i == 0 && collisionLayer == Byte.MaxValue)
                  {
                     bounds = triggerComp.CalculateBounds(rigidbody.position);
                  }
                  else
                  {
                     bounds.Encapsulate(triggerComp.CalculateBounds(rigidbody.position));
                  }

                  layerMask |= 1 << triggerComp.layer;
               }
            }

            grid.RemoveFromGrid(ecsEntity, gridEntry.entry);
            // The remove-then-add pair is done in place, with the new entry written back to the
            // entity right after.
            gridEntry.entry = grid.AddToGrid(ecsEntity, layerMask, collisionLayer, bounds);
            _physWorld.entityManager.SetComponent(ecsEntity, gridEntry);
         }

         // wake up the entity
         if (_physWorld.entityManager.HasComponent<AsleepComp>(ecsEntity))
         {
            _physWorld.entityManager.RemoveComponent<AsleepComp>(ecsEntity);
         }
      }

      /// <summary>
      /// Rejects static bodies like AddForce does, and wakes the body so the new velocity is
      /// simulated.
      /// </summary>
      public void SetVelocity(PhysicsEntity entity, float2 velocity)
      {
         VerifyEntity(entity);

         var ecsEntity = entity.ecsEntity;

         if (_physWorld.entityManager.HasComponent<StaticComp>(ecsEntity))
         {
            Debug.LogWarning("Trying to set velocity on static entity, ignoring!");
            return;
         }

         var rigidbody = _physWorld.entityManager.GetComponent<RigidbodyComp>(ecsEntity);
         rigidbody.velocity = velocity;

         _physWorld.entityManager.SetComponent(ecsEntity, rigidbody);

         if (_physWorld.entityManager.HasComponent<AsleepComp>(ecsEntity))
         {
            _physWorld.entityManager.RemoveComponent<AsleepComp>(ecsEntity);
         }
      }

      /// <summary>
      /// Stores one over mass: a mass of 2 gives invMass 0.5. The body is not woken here.
      /// </summary>
      public void SetMass(PhysicsEntity entity, float mass)
      {
         VerifyEntity(entity);

         var ecsEntity = entity.ecsEntity;

         if (_physWorld.entityManager.HasComponent<StaticComp>(ecsEntity))
         {
            Debug.LogWarning("Trying to set mass on static entity, ignoring!");
            return;
         }


         var rigidbody = _physWorld.entityManager.GetComponent<RigidbodyComp>(ecsEntity);
         // A mass of 0 gives an invMass of positive infinity by float division.
         rigidbody.invMass = 1.0f / mass;

         _physWorld.entityManager.SetComponent(ecsEntity, rigidbody);
      }

      /// <summary>
      /// Drag lives on KinematicComp, which static bodies lack; that is why they are turned away
      /// first.
      /// </summary>
      public void SetDrag(PhysicsEntity entity, float drag)
      {
         VerifyEntity(entity);
         
         var ecsEntity = entity.ecsEntity;

         if (_physWorld.entityManager.HasComponent<StaticComp>(ecsEntity))
         {
            Debug.LogWarning("Trying to set drag on static entity, ignoring!");
            return;
         }

         var kinematic = _physWorld.entityManager.GetComponent<KinematicComp>(ecsEntity);
         kinematic.drag = drag; 

         _physWorld.entityManager.SetComponent(ecsEntity, kinematic);
      }

      /// <summary>
      /// Friction sits on RigidbodyComp, so unlike mass and drag it can be set on static bodies
      /// too.
      /// </summary>
      public void SetFriction(PhysicsEntity entity, float friction)
      {
         VerifyEntity(entity);
         var ecsEntity = entity.ecsEntity;

         var rigidbody = _physWorld.entityManager.GetComponent<RigidbodyComp>(ecsEntity);
         rigidbody.friction = friction;

         _physWorld.entityManager.SetComponent(ecsEntity, rigidbody);
      }

      /// <summary>
      /// Changes a static body into a kinematic one: StaticComp goes, KinematicComp arrives with
      /// the given drag, and invMass becomes one over mass.
      /// </summary>
      public void SetKinematic(PhysicsEntity entity, float mass, float drag)
      {
         VerifyEntity(entity);
         var ecsEntity = entity.ecsEntity;

         if (_physWorld.entityManager.HasComponent<KinematicComp>(ecsEntity))
         {
            Debug.LogWarning("ECSEntity is already kinematic, ignoring!");
            return;
         }

         // StaticComp is removed before KinematicComp is added, so the entity never holds both.
         _physWorld.entityManager.RemoveComponent<StaticComp>(ecsEntity);

         var kinematic = new KinematicComp
         {
            drag = drag
         };

         _physWorld.entityManager.AddComponent(ecsEntity, kinematic);

         var rigidbody = _physWorld.entityManager.GetComponent<RigidbodyComp>(ecsEntity);
         rigidbody.invMass = 1.0f / mass;

         _physWorld.entityManager.SetComponent(ecsEntity, rigidbody);

         if (_physWorld.entityManager.HasComponent<AsleepComp>(ecsEntity))
         {
            _physWorld.entityManager.RemoveComponent<AsleepComp>(ecsEntity);
         }
      }

      /// <summary>
      /// Changes a kinematic body into a static one and clears its velocity and invMass, the same
      /// values a body from CreateStaticEntity has.
      /// </summary>
      public void SetStatic(PhysicsEntity entity)
      {
         VerifyEntity(entity);
         var ecsEntity = entity.ecsEntity;

         if (_physWorld.entityManager.HasComponent<StaticComp>(ecsEntity))
         {
            Debug.LogWarning("ECSEntity is already static, ignoring!");
            return;
         }

         // StaticComp is added before KinematicComp is removed, so the entity is never without one
         // of the two.
         _physWorld.entityManager.AddComponent<StaticComp>(ecsEntity);
         _physWorld.entityManager.RemoveComponent<KinematicComp>(ecsEntity);

         // clean up kinematic rigidbodies
         var rigidbody = _physWorld.entityManager.GetComponent<RigidbodyComp>(ecsEntity);
         rigidbody.velocity = float2.zero;
         rigidbody.invMass = 0.0f;

         _physWorld.entityManager.SetComponent(ecsEntity, rigidbody);

         if (_physWorld.entityManager.HasComponent<AsleepComp>(ecsEntity))
         {
            _physWorld.entityManager.RemoveComponent<AsleepComp>(ecsEntity);
         }
      }

      /// <summary>
      /// NotSimulatingComp marks a body as switched off, and every query in this class excludes it.
      /// </summary>
      public void SetIsSimulating(PhysicsEntity entity, bool isSimulating)
      {
         VerifyEntity(entity);
         var ecsEntity = entity.ecsEntity;

         // Returns early when the body is already in the requested state: having NotSimulatingComp
         // with isSimulating false gives true != false, and lacking it with isSimulating true
         // gives false != true.
         if (_physWorld.entityManager.HasComponent<NotSimulatingComp>(ecsEntity) != isSimulating)
         {
            return;
         }

         if (isSimulating)
         {
            _physWorld.entityManager.RemoveComponent<NotSimulatingComp>(ecsEntity);

            // A body turned back on is also woken, so it rejoins the awake set and is not left
            // asleep.
            if (_physWorld.entityManager.HasComponent<AsleepComp>(ecsEntity))
            {
               _physWorld.entityManager.RemoveComponent<AsleepComp>(ecsEntity);
            }
         }
         else
         {
            _physWorld.entityManager.AddComponent<NotSimulatingComp>(ecsEntity);
         }
      }

      /// <summary>
      /// Only kinematic bodies can change their sleepable state; a request that matches the current
      /// state is logged and ignored.
      /// </summary>
      public void SetSleepable(PhysicsEntity entity, bool isSleepable)
      {
         VerifyEntity(entity);
         var ecsEntity = entity.ecsEntity;

         if (!_physWorld.entityManager.HasComponent<KinematicComp>(ecsEntity))
         {
            Debug.LogWarning("Trying to set sleepable on a static object, ignoring!");
            return;
         }

         var isCurrentlySleepable = _physWorld.entityManager.HasComponent<SleepableComp>(ecsEntity);
         if (isSleepable)
         {
            if (isCurrentlySleepable)
            {
               Debug.LogWarning(
                  "Trying to set entity to sleepable when it is already sleepable, ignoring!");
               return;
            }

            _physWorld.entityManager.AddComponent<SleepableComp>(ecsEntity);
         }
         else
         {
            if (!isCurrentlySleepable)
            {
               Debug.LogWarning(
                  "Trying to set entity to not be sleepable when it already isn't, ignoring!");
               return;
            }

            _physWorld.entityManager.RemoveComponent<SleepableComp>(ecsEntity);

            // A body that can no longer sleep must not stay asleep, so AsleepComp is removed along
            // with SleepableComp.
            if (_physWorld.entityManager.HasComponent<AsleepComp>(ecsEntity))
            {
               _physWorld.entityManager.RemoveComponent<AsleepComp>(ecsEntity);
            }
         }
      }

      public bool IsKinematic(PhysicsEntity entity)
      {
         VerifyEntity(entity);

         var ecsEntity = entity.ecsEntity;
         return _physWorld.entityManager.HasComponent<KinematicComp>(ecsEntity);
      }

      public float2 GetPosition(PhysicsEntity entity)
      {
         VerifyEntity(entity);

         var ecsEntity = entity.ecsEntity;

         return _physWorld.entityManager.GetComponent<RigidbodyComp>(ecsEntity).position;
      }

      /// <summary>
      /// Returns zero for bodies without KinematicComp, whatever velocity the RigidbodyComp holds.
      /// </summary>
      public float2 GetVelocity(PhysicsEntity entity)
      {
         var velocity = new float2();
         VerifyEntity(entity);

         var ecsEntity = entity.ecsEntity;

         var rigidbody = _physWorld.entityManager.GetComponent<RigidbodyComp>(ecsEntity);
         if (_physWorld.entityManager.TryGetComponent<KinematicComp>(ecsEntity, out var kinematicComp))
         {
            velocity = rigidbody.velocity;
         }

         return velocity;
      }

      /// <summary>
      /// Returns 0 when the entity has no collision collider; triggers are not considered.
      /// </summary>
      public float GetColliderXSize(PhysicsEntity entity)
      {
         VerifyEntity(entity);
         var ecsEntity = entity.ecsEntity;
         
         if (_physWorld.entityManager.TryGetComponent<ColliderComp>(ecsEntity, out var colliderComp))
         {
            return colliderComp.size.x;
         }

         return 0;
      }

      /// <summary>
      /// Builds a snapshot from the entity's components. Kinematic-only fields are filled only for
      /// kinematic bodies, and isAsleep is read only when the body is sleepable.
      /// </summary>
      public PhysicsState GetState(PhysicsEntity entity)
      {
         VerifyEntity(entity);
         var ecsEntity = entity.ecsEntity;

         var state = default(PhysicsState);
         state.entity = entity;

         var rigidbody = _physWorld.entityManager.GetComponent<RigidbodyComp>(ecsEntity);
         state.position = rigidbody.position;
         state.friction = rigidbody.friction;

         if (_physWorld.entityManager.TryGetComponent<KinematicComp>(ecsEntity, out var kinematicComp))
         {
            state.isKinematic = true;
            state.drag = kinematicComp.drag;

            state.invMass = rigidbody.invMass;
            state.velocity = rigidbody.velocity;

            state.isSleepable = _physWorld.entityManager.HasComponent<SleepableComp>(ecsEntity);
            if (state.isSleepable)
            {
               state.isAsleep = _physWorld.entityManager.HasComponent<AsleepComp>(ecsEntity);
            }
         }
         else
         {
            // Static bodies report invMass 0 and leave velocity and drag at their defaults.
            state.invMass = 0.0f;
         }

         state.isSimulating = !_physWorld.entityManager.HasComponent<NotSimulatingComp>(ecsEntity);

         if (_physWorld.entityManager.TryGetComponent<ColliderComp>(ecsEntity, out var colliderComp))
         {
            // Starts the reported bounds from the collision collider; triggers are encapsulated
            // into them below.
            state.bounds = colliderComp.CalculateBounds(rigidbody.position);
            if (colliderComp.type == ColliderType.Box)
            {
               state.colliderState = new ColliderState();
               state.colliderState.colliderId = colliderComp.id;
               state.colliderState.colliderData = new ColliderData(colliderComp.type, colliderComp.layer, colliderComp.size, colliderComp.rotation);
            }
            else
            {
               state.colliderState = new ColliderState();
               state.colliderState.colliderId = colliderComp.id;
               // Only Box colliders report their stored rotation; every other type reports
               // spinor.identity.
               state.colliderState.colliderData = new ColliderData(colliderComp.type, colliderComp.layer, colliderComp.size, spinor.identity);

            }
         }

         if (_physWorld.entityManager.TryGetComponent<TriggersComp>(ecsEntity, out var triggersComp))
         {
            var triggerCount = triggersComp.triggers.Count;

            // Clears the trigger list before filling it, so the snapshot holds exactly the
            // entity's current triggers.
            state.triggersState.Clear();
            for (var i = 0; i < triggerCount; i++)
            {
               // if no collider comp exists
               if (i == 0 && state.colliderState.colliderData.type == ColliderType.None)
               {
                  // Without a collision collider, the first trigger starts the bounds instead of
                  // being merged into the default bounds.
                  state.bounds = triggersComp.triggers[i].CalculateBounds(rigidbody.position);
               }
               else
               {
                 // otherwise add on 
                  state.bounds.Encapsulate(triggersComp.triggers[i].CalculateBounds(rigidbody.position));
               }

               var triggerComp = triggersComp.triggers[i];
               ColliderState colliderState = new ColliderState();
               colliderState.colliderId = triggerComp.id;
               if (triggerComp.type == ColliderType.Box)
               {
                  colliderState.colliderData =
                     new ColliderData(triggerComp.type, triggerComp.layer, triggerComp.size, triggerComp.rotation);
               }
               else
               {
                  // As with the collider, only Box triggers keep their rotation in the snapshot.
                  colliderState.colliderData = new ColliderData(triggerComp.type, triggerComp.layer, triggerComp.size, spinor.identity);
               }

               state.triggersState.Add(colliderState);
            }
         }

         return state;
      }
      
      public bool IsEntityValid(PhysicsEntity entity)
      {
         // Checks validity without throwing, unlike VerifyEntity.
         return _physWorld.entityManager.IsEntityValid(entity.ecsEntity);
      }

      internal string GetInternalEntityName(PhysicsEntity entity)
      {
         VerifyEntity(entity);

         var ecsEntity = entity.ecsEntity;

         return _physWorld.entityManager.GetEntityName(ecsEntity);
      }
      
      // archetype creation
      private void GetArchetypes()
      {
         // Every archetype holds RigidbodyComp plus exactly one of KinematicComp or StaticComp;
         // GridEntryComp is included only when a collider or triggers are present, since only
         // those bodies are placed in the partition grid.
         _kinematicCollisionTriggersArchetype = _physWorld.entityManager.GetArchetype(typeof(RigidbodyComp),
            typeof(KinematicComp),
            typeof(ColliderComp),
            typeof(TriggersComp),
            typeof(GridEntryComp));

         _kinematicCollisionArchetype = _physWorld.entityManager.GetArchetype(typeof(RigidbodyComp),
            typeof(KinematicComp),
            typeof(ColliderComp),
            typeof(GridEntryComp));

         _kinematicTriggersArchetype = _physWorld.entityManager.GetArchetype(typeof(RigidbodyComp),
            typeof(KinematicComp),
            typeof(TriggersComp),
            typeof(GridEntryComp));

         _kinematicNoneArchetype = _physWorld.entityManager.GetArchetype(typeof(RigidbodyComp),
            typeof(KinematicComp));

         _staticCollisionTriggersArchetype = _physWorld.entityManager.GetArchetype(typeof(RigidbodyComp),
            typeof(StaticComp),
            typeof(ColliderComp),
            typeof(TriggersComp),
            typeof(GridEntryComp));

         _staticTriggersArchetype = _physWorld.entityManager.GetArchetype(typeof(RigidbodyComp),
            typeof(StaticComp),
            typeof(TriggersComp),
            typeof(GridEntryComp));

         _staticCollisionArchetype = _physWorld.entityManager.GetArchetype(typeof(RigidbodyComp),
            typeof(StaticComp),
            typeof(ColliderComp),
            typeof(GridEntryComp));

         _staticNoneArchetype = _physWorld.entityManager.GetArchetype(typeof(RigidbodyComp),
            typeof(StaticComp));
      }

      public DebugWorldState GetDebugWorldState()
      {
         // Counts are computed on demand from the three queries, so bodies switched off with
         // SetIsSimulating appear in none of them.
         return new DebugWorldState()
         {
            awakeEntities = _awakeQuery.CalculateEntityCount(),
            asleepEntities = _asleepQuery.CalculateEntityCount(),
            staticEntities = _staticQuery.CalculateEntityCount()
         };
      }

      #region TILE MAP STUFF

      public void SetTileCollision(int2 cell, int layer, bool collision)
      {
         // Changes the tile map in place on the calling thread, with no flush or job completion
         // before it.
         var grid = _tileCollisionSystem.GetExternalData(true);
         grid.SetCollision(cell, layer, collision);
      }

      public bool GetTileCollision(int2 cell, int layer)
      {
         var grid = _tileCollisionSystem.GetExternalData(true);
         // The layer index becomes a one-bit mask: layer 2 gives 4.
         var layerMask = 1 << layer;
         return grid.HasCollision(cell, layerMask);
      }

      public int2 LocalToCell(float2 pos)
      {
         var grid = _tileCollisionSystem.GetExternalData(true);
         // The coordinate conversions below all forward to the tile map, which defines its cell
         // size and origin.
         return grid.LocalToCell(pos);
      }

      public float2 CellToLocal(int2 cell)
      {
         var grid = _tileCollisionSystem.GetExternalData(true);
         return grid.CellToLocal(cell);
      }

      public float2 WorldToLocal(float2 pos)
      {
         var grid = _tileCollisionSystem.GetExternalData(true);
         return grid.WorldToLocal(pos);
      }

      public float2 LocalToWorld(float2 pos)
      {
         var grid = _tileCollisionSystem.GetExternalData(true);
         return grid.LocalToWorld(pos);
      }

      public bounds WorldToLocal(bounds bounds)
      {
         var grid = _tileCollisionSystem.GetExternalData(true);
         // Bounds overloads use the same tile map conversion as the point versions above.
         return grid.WorldToLocal(bounds);
      }

      public bounds LocalToWorld(bounds bounds)
      {
         var grid = _tileCollisionSystem.GetExternalData(true);
         return grid.LocalToWorld(bounds);
      }
      #endregion

      internal PartitionGrid GetPartitionGrid()
      {
         // Completing all jobs first lets the caller use the grid directly on the main thread.
         _physWorld.CompleteAllJobs();
         return _partitionGridSystem.GetExternalData(true);
      }

      internal CollisionTileMap GetTileMap()
      {
         // Same full job completion as GetPartitionGrid, for the tile map.
         _physWorld.CompleteAllJobs();
         return _tileCollisionSystem.GetExternalData(true);
      }

      public JobHandle GetChecksum(NativeItem<uint> checksum, NativeHashMap<ECSComponentId, uint> allChecksums)
      {
         // Returns a job handle; checksum and allChecksums are only filled once that handle
         // completes.
         return _checksumSystem.GetWorldChecksum(checksum, allChecksums);
      }

      public uint GetFullChecksum()
      {
         // Covers the data the checksum system tracks, which the constructor limited to
         // RigidbodyComp.
         return _checksumSystem.GetCompleteWorldChecksum();
      }

      public uint GetMapChecksum()
      {
         // UninitializedMemory is enough because the checksum job writes the value before it is
         // read.
         var checksumNative = new NativeItem<uint>(Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
         var tileMap = _tileCollisionSystem.GetExternalData(true);
         var handle = new JobHandle();
         handle = tileMap.ScheduleGetChecksum(checksumNative, handle);
         // Completed at once, so the result is ready and the TempJob allocation can be freed
         // before returning.
         handle.Complete();

         var checksum = checksumNative.GetValue();
         checksumNative.Dispose();

         return checksum;
      }

      public NativeArray<uint> GetInternalCompChecksums(Allocator allocator)
      {
         return _checksumSystem.GetComponentChecksums(allocator);
      }

      #region SAVE LOAD

      public void Serialize(MemoryWriter writer)
      {
         // Completing all jobs first means no job is still writing component data while it is
         // saved.
         CompleteAllJobs();
         _physWorld.Serialize(writer);
      }

      public void Deserialize(MemoryReader reader)
      {
         // Same completion before loading, so no running job sees the world change under it.
         CompleteAllJobs();
         _physWorld.Deserialize(reader);
      }

      #endregion

      public void Clear()
      {
         // Clears the world without completing jobs first.
         _physWorld.Clear();
      }

      public void Dispose()
      {
         // Jobs are completed before the world and the persistent component collection are
         // released.
         CompleteAllJobs();
         _physWorld.Dispose();
         _componentCollection.Dispose();
         isValid = false;
      }

      #region VERIFICATION METHODS

      /// <summary>
      /// Throws InvalidPhysicsEntityException for a destroyed or unknown entity when safety checks
      /// are compiled in.
      /// </summary>
      [Conditional("ENABLE_GG_SAFETY_CHKS")]
      private void VerifyEntity(PhysicsEntity entity)
      {
         if (!_physWorld.entityManager.IsEntityValid(entity.ecsEntity))
            throw new InvalidPhysicsEntityException(entity);
      }

      /// <summary>
      /// Has an empty body, so calls do nothing even with safety checks enabled.
      /// </summary>
      [Conditional("ENABLE_GG_SAFETY_CHKS")]
      private void VerifyCollider(ColliderData colliderData, string methodName)
      {
      }

      [Conditional("ENABLE_GG_SAFETY_CHKS")]
      private void VerifyColliders(ValueTypeList4<ColliderData> colliderDatas, string methodName)
      {
         // Rejects any entry of type None, since a list of colliders must hold real shapes.
         for (var i = 0; i < colliderDatas.Count; i++)
         {
            if (colliderDatas[i].type == ColliderType.None)
            {
               throw new ArgumentException("List of colliders can't contain collider of type 'None'");
            }
         }
      }

      [Conditional("ENABLE_GG_SAFETY_CHKS")]
      private void VerifyColliderId(PhysicsEntity entity, ColliderComp comp, uint colliderId)
      {
         // Throws when the component's id differs from the one the caller passed.
         if (comp.id != colliderId)
         {
            throw new InvalidColliderIdException(entity, colliderId);
         }
      }

      [Conditional("ENABLE_GG_SAFETY_CHKS")]
      private void VerifyNoColliderComp(PhysicsEntity entity)
      {
         var ecsEntity = entity.ecsEntity;
         // Throws if the entity already holds a collision collider.
         if (_physWorld.entityManager.HasComponent<ColliderComp>(ecsEntity))
         {
            throw new ComponentAlreadyExistsException(entity, typeof(ColliderComp));
         }
      }

      [Conditional("ENABLE_GG_SAFETY_CHKS")]
      private void VerifyHasColliderComp(PhysicsEntity entity)
      {
         var ecsEntity = entity.ecsEntity;
         // Guards reads of ColliderComp in GetCollisionCollider and RemoveCollisionCollider.
         if (!_physWorld.entityManager.HasComponent<ColliderComp>(ecsEntity))
         {
            throw new MissingComponentException(entity, typeof(ColliderComp));
         }
      }

      [Conditional("ENABLE_GG_SAFETY_CHKS")]
      private void VerifyHasTriggersComp(PhysicsEntity entity)
      {
         var ecsEntity = entity.ecsEntity;
         // Throws when TriggersComp is absent.
         if (!_physWorld.entityManager.HasComponent<TriggersComp>(ecsEntity))
         {
            throw new MissingComponentException(entity, typeof(TriggersComp));
         }
      }


      [Conditional("ENABLE_GG_SAFETY_CHKS")]
      private void VerifyTriggersNotFull(PhysicsEntity entity)
      {
         var ecsEntity = entity.ecsEntity;
         if (_physWorld.entityManager.TryGetComponent<TriggersComp>(ecsEntity, out var triggersComp))
         {
            // Four is the trigger cap; AddTrigger calls this before adding, so a fifth trigger
            // throws.
            if (triggersComp.triggers.Count >= 4)
            {
               throw new TriggerCompFullException(entity);
            }
         }
      }
      #endregion
   }
}
