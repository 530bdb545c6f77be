/*
 * Finds entity-to-entity contacts as a chain of jobs. The broad phase queues candidate pairs in
 * parallel using the partition grid and collision map. A single job then drains the queue into the
 * caller's list, sorts it and removes duplicates. The narrow phase completes each contact in
 * parallel using impulses cached from the last pass. A clean-up job empties the cache and drops
 * contacts left with an invalid first entity. After resolution, ScheduleProcessUpdatedContacts
 * writes the new impulses back into the cache for the next pass.
 */
using System;
using GGECS;
using GGECS.Systems;
using GGUtil.Containers;
using GGUtil.GGDebug;
using GGUtil.Serialization;
using AldeTec.Misc;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace AldeTec.Collision
{
	/// <summary>
	/// Handles the collision between an entity and another entity.
	/// </summary>
	internal class EntityCollisionSystem : JobComponentSystem, IClearSystem
	{
		/// <summary>
		/// Accumulated impulses keyed by entity pair: read by the narrow phase, cleared in
		/// clean-up, refilled by ScheduleProcessUpdatedContacts.
		/// </summary>
		private NativeHashMap<EntityContactKey, ContactCachedData> _entityContactCache;
		private DefaultEntityQuery _validEntitiesQuery;

		public NativeHashMap<EntityContactKey, ContactCachedData> cache => _entityContactCache;

		protected override void OnCreate()
		{
			_entityContactCache = new NativeHashMap<EntityContactKey, ContactCachedData>(32, Allocator.Persistent);
			// Only awake, simulating, non-static bodies with a kinematic component, grid entry and
			// collider start broad-phase checks.
			_validEntitiesQuery = CreateDefaultEntityQuery(
				CompType.ReadOnly<RigidbodyComp>(),
				CompType.ReadOnly<KinematicComp>(),
				CompType.ReadOnly<GridEntryComp>(),
				CompType.ReadOnly<ColliderComp>(),
				CompType.Exclude<AsleepComp>(),
				CompType.Exclude<NotSimulatingComp>(),
				CompType.Exclude<StaticComp>()
			);
			
			UsesWorldDatabase();
		}

		protected override void OnDestroy()
		{
			_entityContactCache.Dispose();
		}

		/// <summary>
		/// Schedules the collision phase of entity to entity collisions.
		/// </summary>
		/// <param name="grid">The partition grid.</param>
		/// <param name="map">The collision map.</param>
		/// <param name="contacts">The list of contact results.</param>
		/// <param name="handle">The dependency handle.</param>
		/// <returns>The job handle </returns>
		public JobHandle ScheduleCollisionPhase(PartitionGrid grid, CollisionMap map, NativeList<EntityContact> contacts,
			JobHandle handle)
		{
			// The queue lives for one call; the dispose job chained on the final handle frees it
			// once every job using it is done.
			NativeQueue<EntityContact> potentialContactQueue =
				new NativeQueue<EntityContact>(Allocator.TempJob);

			BroadPhaseBuildEntitiesContactsJob broadPhaseJob;
			broadPhaseJob.grid = grid;
			broadPhaseJob.collisionMap = map;
			// A parallel writer lets broad-phase entities on several worker threads enqueue at
			// once.
			broadPhaseJob.contacts = potentialContactQueue.AsParallelWriter();
			broadPhaseJob.database = GetWorldDatabase();
			handle = Schedule(broadPhaseJob, _validEntitiesQuery, handle);
			
			// Runs single-threaded after the broad phase, so the list has its final length before
			// the narrow phase reads it.
			handle = new ConvertContactQueueToArrayJob()
				{
					queue = potentialContactQueue,
					list = contacts
				}
				.Schedule(handle);

			// The list is still empty when this is scheduled; the deferred array and
			// Schedule(contacts, ...) take its length when the job runs, in batches of 16.
			handle = new NarrowPhaseBuildEntitiesContactsJob()
					{
						contacts = contacts.AsDeferredJobArray(),
						bodyComps = GetComponentFromEntity<RigidbodyComp>(true),
						colComps = GetComponentFromEntity<ColliderComp>(true),
						contactCache = _entityContactCache
					}
					.Schedule(contacts,16,handle);
			// Must run after the narrow phase: clearing the cache earlier would leave the narrow
			// phase without the previous impulses.
			handle = new CleanUpJob()
				{
					contacts = contacts,
					contactCache = _entityContactCache
				}
				.Schedule(handle);

			// Callers must chain on this handle before reading contacts or the cache.
			return potentialContactQueue.Dispose(handle);
		}

		/// <summary>
		/// Schedules the process of updating contact data with resolution data.
		/// </summary>
		/// <param name="contacts"> The contacts. </param>
		public JobHandle ScheduleProcessUpdatedContacts(NativeList<EntityContact> contacts, JobHandle handle)
		{
			// Overwrites the cache entry of each contact in the list with that contact's
			// accumulated impulses.
			return new UpdateContactCacheJob()
			{
				contacts = contacts,
				cache = _entityContactCache
			}.Schedule(handle);
		}

		protected override JobHandle OnUpdate(JobHandle handle)
		{
			// Throws, so the system must not be run by the normal update loop; its work comes only
			// from the Schedule methods.
			throw new NotImplementedException();
		}

		protected override void OnSerialize<T>(T writer)
		{
			writer.WriteHashMap(_entityContactCache);
		}

		protected override void OnDeserialize<T>(T reader)
		{
			reader.ReadHashMap(_entityContactCache);
		}

		public JobHandle ScheduleClear(JobHandle handle)
		{
			return new ClearCacheJob()
			{
				cache = cache
			}.Schedule(handle);
		}

		/// <summary>
		/// Runs a quick broad search and compiles a list of potential collision entity contacts.
		/// </summary>
		[BurstCompile]
		private struct BroadPhaseBuildEntitiesContactsJob : IJobForEach0<GridEntryComp, RigidbodyComp, ColliderComp>
		{
			[ReadOnly] public PartitionGrid grid;
			public CollisionMap collisionMap;
			public NativeQueue<EntityContact>.ParallelWriter contacts;

			[ReadOnly] public EntityManagerDatabase database;

			public void Execute(ECSEntity entity, int index, GridEntryComp entry, RigidbodyComp body,
				ColliderComp col)
			{
				ContactCollection contactCollection;
				contactCollection.contacts = contacts;
				// The collection only enqueues; CollisionUtil gets it together with the entity's
				// components and query index.
				CollisionUtil.BroadPhaseEntitiesCheck(entity,database,grid, collisionMap,body,col ,entry, false, contactCollection,index);
			}

			private struct ContactCollection : IEntityContactCollection
			{
				public NativeQueue<EntityContact>.ParallelWriter contacts;

				public void AddContact(EntityContact contact)
				{
					contacts.Enqueue(contact);
				}

				/// <summary>
				/// The broad phase only adds contacts, so a cache lookup here throws.
				/// </summary>
				public bool TryGetContactData(ECSEntity entity1, ECSEntity entity2, out ContactCachedData data)
				{
					throw new NotImplementedException();
				}
			}
		}

		/// <summary>
		/// Converts the contact data in the queue to an array an cleans up the data for better memory coherency.
		/// </summary>
		[BurstCompile]
		private struct ConvertContactQueueToArrayJob : IJob
		{
			public NativeQueue<EntityContact> queue;
			public NativeList<EntityContact> list;

			public void Execute()
			{
				while(queue.TryDequeue(out EntityContact contact))
				{
					list.Add(contact);
				}

				// Remove all duplicate contacts
				if (list.Length <= 1) return;
				
				// AsArray shares the list's memory, so the list itself is sorted; the stable sort
				// keeps queue order among equal contacts before duplicates are removed.
				list.AsArray().StableSort();
				CollisionUtil.RemoveContactDuplicates(list);
			}
		}

		/// <summary>
		/// Runs a more detailed search yielding full contact data.
		/// </summary>
		[BurstCompile]
		private struct NarrowPhaseBuildEntitiesContactsJob : IJobParallelForDefer
		{
			public NativeArray<EntityContact> contacts;

			[ReadOnly] public ComponentFromEntity<RigidbodyComp> bodyComps;
			[ReadOnly] public ComponentFromEntity<ColliderComp> colComps;
			[ReadOnly] public NativeHashMap<EntityContactKey, ContactCachedData> contactCache;

			public void Execute(int index)
			{
				var entityContact = contacts[index];

				var body1 = bodyComps.GetComponent(entityContact.entity1);
				var body2 = bodyComps.GetComponent(entityContact.entity2);

				var collider1 = colComps.GetComponent(entityContact.entity1);
				var collider2 = colComps.GetComponent(entityContact.entity2);

				ContactCollection contactCollection;
				contactCollection.cache = contactCache;

				// Completes the copied contact through ref, reading earlier impulses via the
				// collection; a contact whose entity1 is invalid afterwards is dropped by
				// CleanUpJob.
				CollisionUtil.NarrowPhaseEntitiesCheck(ref entityContact, body1, body2, collider1, collider2,
					contactCollection);

				contacts[index] = entityContact;
			}


			private struct ContactCollection : IEntityContactCollection
			{
				public NativeHashMap<EntityContactKey, ContactCachedData> cache;

				/// <summary>
				/// The narrow phase only looks up cached data; adding a contact here throws.
				/// </summary>
				public void AddContact(EntityContact contact)
				{
					throw new NotImplementedException();
				}

				public bool TryGetContactData(ECSEntity entity1, ECSEntity entity2, out ContactCachedData data)
				{
					return cache.TryGetValue(new EntityContactKey(entity1, entity2), out data);
				}
			}
		}


		[BurstCompile]
		private struct CleanUpJob : IJob
		{
			public NativeList<EntityContact> contacts;
			public NativeHashMap<EntityContactKey, ContactCachedData> contactCache;

			public void Execute()
			{
				contactCache.Clear();
				// Grows the cache to one slot per contact so the later UpdateContactCacheJob
				// inserts fit without reallocating.
				if (contactCache.Capacity < contacts.Length)
				{
					contactCache.Capacity = contacts.Length;
				}

				// Removes empty contacts.
				for (int i = 0; i < contacts.Length; i++)
				{
					if (contacts[i].entity1 != ECSEntity.invalid) continue;
					// The last element moves into slot i, so i steps back to test it. Example: [A,
					// X, B] with X invalid at i = 1 becomes [A, B], and B is checked at i = 1.
					// Sorted order is not kept.
					contacts.RemoveAtSwapBack(i);
					i--;
				}
			}
		}


		[BurstCompile]
		private struct UpdateContactCacheJob : IJob
		{
			public NativeHashMap<EntityContactKey, ContactCachedData> cache;
			[ReadOnly] public NativeList<EntityContact> contacts;

			public void Execute()
			{
				var len = contacts.Length;
				for (var i = 0; i < len; i++)
				{
					var contact = contacts[i];
					var key = new EntityContactKey(contact.entity1, contact.entity2);
					// The indexer adds or overwrites, so a pair listed twice keeps its later
					// entry's impulses.
					cache[key] = new ContactCachedData()
					{
						accumulatedNormalImpulse = contact.accumulatedNormalImpulse,
						accumulatedTangentImpulse = contact.accumulatedTangentImpulse
					};
				}
			}
		}


		[BurstCompile]
		private struct ClearCacheJob : IJob
		{
			public NativeHashMap<EntityContactKey, ContactCachedData> cache;

			public void Execute()
			{
				cache.Clear();
			}
		}
	}
}
