/*
 * Finds contacts between entities and tile map cells with the same job chain as the entity-pair
 * system. A parallel broad phase queues candidates using the collision tile map, and one job moves
 * them into the caller's list and sorts it. The narrow phase completes each contact against the
 * tile map using cached impulses. Clean-up empties the cache and removes contacts with an invalid
 * entity. The cache, keyed by entity and cell, is refilled by ScheduleProcessUpdatedContacts and
 * read again by the next collision pass.
 */
using System;
using GGECS;
using GGECS.Systems;
using GGUtil.Containers;
using GGUtil.Serialization;
using AldeTec.Misc;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace AldeTec.Collision
{
	/// <summary>
	/// Handles the collision between a entity and a tile map collision.
	/// </summary>
	internal class TileMapCollisionSystem : JobComponentSystem, IClearSystem
	{
		/// <summary>
		/// Keyed by entity and tile cell, so one entity holds separate impulses for each cell it
		/// touches.
		/// </summary>
		private NativeHashMap<TileMapContactKey, ContactCachedData> _tileMapContactCache;
		private DefaultEntityQuery _validEntitiesQuery;

		public NativeHashMap<TileMapContactKey, ContactCachedData> cache => _tileMapContactCache;

		protected override void OnCreate()
		{
			_tileMapContactCache = new NativeHashMap<TileMapContactKey, ContactCachedData>(32, Allocator.Persistent);
			// Same filter as the entity-pair system, though the broad-phase job itself reads only
			// the rigidbody and collider.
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
			_tileMapContactCache.Dispose();
		}


		/// <summary>
		/// Schedules the collision phase of entity to tilemap collisions.
		/// </summary>
		/// <param name="tileMap">The TileMap.</param>
		/// <param name="map">The collision map.</param>
		/// <param name="contacts">The list of contact results.</param>
		/// <param name="handle">The dependency handle.</param>
		/// <returns>The job handle </returns>
		public JobHandle ScheduleCollisionPhase(CollisionTileMap tileMap, CollisionMap map,
			NativeList<TileMapContact> contacts,
			JobHandle handle)
		{
			// Freed by the dispose job on the returned handle, after every job in the chain is
			// done with it.
			NativeQueue<TileMapContact> potentialContactQueue =
				new NativeQueue<TileMapContact>(Allocator.TempJob);

			BroadPhaseBuildTileMapContactsJob broadPhaseJob;
			broadPhaseJob.map = tileMap;
			// A parallel writer, because broad-phase entities run across worker threads.
			broadPhaseJob.contacts = potentialContactQueue.AsParallelWriter();
			broadPhaseJob.collisionMap = map;
			broadPhaseJob.database = GetWorldDatabase();
			handle = Schedule(broadPhaseJob, _validEntitiesQuery, handle);

			handle = new ConvertContactQueueToArrayJob()
				{
					queue = potentialContactQueue,
					list = contacts
				}
				.Schedule(handle);

			// Scheduled while the list is still empty; the deferred array takes the length the
			// conversion job leaves, in batches of 16.
			handle = new NarrowPhaseBuildTileMapContactsJob()
			{
				map = tileMap,
				contacts = contacts.AsDeferredJobArray(),
				bodyComps = GetComponentFromEntity<RigidbodyComp>(true),
				colComps = GetComponentFromEntity<ColliderComp>(true),
				contactCache = _tileMapContactCache
			}
			.Schedule(contacts, 16, handle);

			// Clears the cache only after the narrow phase has read it, so previous impulses stay
			// available to it.
			handle = new CleanUpJob()
				{
					contacts = contacts,
					contactCache = _tileMapContactCache
				}
				.Schedule(handle);

			// Contacts and cache are ready only once this handle completes.
			return potentialContactQueue.Dispose(handle);
		}


		public JobHandle ScheduleProcessUpdatedContacts(NativeList<TileMapContact> contacts, JobHandle handle)
		{
			// Stores each contact's accumulated impulses under its entity and cell for the next
			// pass.
			return new UpdateContactCacheJob()
			{
				contacts = contacts,
				cache = _tileMapContactCache
			}.Schedule(handle);
		}


		protected override JobHandle OnUpdate(JobHandle handle)
		{
			// Throws: this system is driven only through its Schedule methods, never by the update
			// loop.
			throw new NotImplementedException();
		}


		protected override void OnSerialize<T>(T writer)
		{
			// Serializing the cache keeps per-cell impulses across a save and restore.
			writer.WriteHashMap(_tileMapContactCache);
		}


		protected override void OnDeserialize<T>(T reader)
		{
			reader.ReadHashMap(_tileMapContactCache);
		}


		public JobHandle ScheduleClear(JobHandle handle)
		{
			return new ClearJob()
			{
				cache = _tileMapContactCache
			}.Schedule(handle);
		}

		/// <summary>
		/// Runs broad phase checks to compile a list of potential collision contacts.
		/// </summary>
		[BurstCompile]
		private struct BroadPhaseBuildTileMapContactsJob : IJobForEach0<RigidbodyComp, ColliderComp>
		{
			[ReadOnly] public CollisionTileMap map;
			public NativeQueue<TileMapContact>.ParallelWriter contacts;
			public CollisionMap collisionMap;
			[ReadOnly] public EntityManagerDatabase database;

			public void Execute(ECSEntity entity, int index, RigidbodyComp body, ColliderComp col)
			{
				ContactCollection contactCollection;
				contactCollection.contacts = contacts;
				// CollisionUtil receives the entity's components, the tile map and the collision
				// map, and reports candidates through the queue-backed collection.
				CollisionUtil.BroadPhaseTileMapCheck(entity, database, map, collisionMap, body, col,
					contactCollection, index);
			}

			private struct ContactCollection : ITileMapContactCollection
			{
				public NativeQueue<TileMapContact>.ParallelWriter contacts;

				public void AddContact(TileMapContact contact)
				{
					contacts.Enqueue(contact);
				}

				/// <summary>
				/// The broad phase never needs lookups, and one here throws.
				/// </summary>
				public bool TryGetContactData(ECSEntity entity, int2 tile, out ContactCachedData data)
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
			public NativeQueue<TileMapContact> queue;
			public NativeList<TileMapContact> list;

			public void Execute()
			{
				while (queue.TryDequeue(out TileMapContact contact))
				{
					list.Add(contact);
				}

				// Sorted but not deduplicated, unlike the entity-pair path; AsArray shares memory,
				// so the list itself is reordered.
				list.AsArray().StableSort();
			}
		}

		/// <summary>
		/// Runs a more detailed search yielding full contact data.
		/// </summary>
		[BurstCompile]
		private struct NarrowPhaseBuildTileMapContactsJob : IJobParallelForDefer
		{
			[ReadOnly] public CollisionTileMap map;

			public NativeArray<TileMapContact> contacts;
			[ReadOnly] public ComponentFromEntity<RigidbodyComp> bodyComps;
			[ReadOnly] public ComponentFromEntity<ColliderComp> colComps;
			[ReadOnly] public NativeHashMap<TileMapContactKey, ContactCachedData> contactCache;

			public void Execute(int index)
			{
				// Works on a copy of the contact and writes it back; each index belongs to exactly
				// one Execute call.
				var tileMapContact = contacts[index];

				var body = bodyComps.GetComponent(tileMapContact.entity);

				var collider = colComps.GetComponent(tileMapContact.entity);

				ContactCollection contactCollection;
				contactCollection.cache = contactCache;
				// Finishes the contact against the tile map, taking cached impulses from the
				// collection.
				CollisionUtil.NarrowPhaseTileMapCheck(ref tileMapContact, map, body, collider, contactCollection);
				contacts[index] = tileMapContact;
			}

			private struct ContactCollection : ITileMapContactCollection
			{
				public NativeHashMap<TileMapContactKey, ContactCachedData> cache;

				/// <summary>
				/// The narrow phase only reads the cache; adding a contact throws.
				/// </summary>
				public void AddContact(TileMapContact contact)
				{
					throw new NotImplementedException();
				}

				public bool TryGetContactData(ECSEntity entity, int2 tile, out ContactCachedData data)
				{
					return cache.TryGetValue(new TileMapContactKey(entity, tile), out data);
				}
			}
		}

		[BurstCompile]
		private struct CleanUpJob : IJob
		{
			public NativeList<TileMapContact> contacts;
			public NativeHashMap<TileMapContactKey, ContactCachedData> contactCache;

			public void Execute()
			{
				contactCache.Clear();
				// Sized to the contact count so the later cache refill fits without growing.
				if (contactCache.Capacity < contacts.Length)
				{
					contactCache.Capacity = contacts.Length;
				}

				// Removes empty contacts.
				for (int i = 0; i < contacts.Length; i++)
				{
					if (contacts[i].entity != ECSEntity.invalid) continue;
					// Swap-back removal: the last contact fills slot i, so i is decremented to
					// recheck it. Example: with [X, A] and X invalid, A moves to 0 and is tested
					// again.
					contacts.RemoveAtSwapBack(i);
					i--;
				}
			}
		}

		[BurstCompile]
		private struct UpdateContactCacheJob : IJob
		{
			public NativeHashMap<TileMapContactKey, ContactCachedData> cache;
			[ReadOnly] public NativeList<TileMapContact> contacts;

			public void Execute()
			{
				var len = contacts.Length;
				for (var i = 0; i < len; i++)
				{
					var contact = contacts[i];
					var key = new TileMapContactKey(contact.entity, contact.cell);
					// The key uses contact.cell, matching the tile argument of TryGetContactData
					// lookups; a later duplicate overwrites an earlier one.
					cache[key] = new ContactCachedData
					{
						accumulatedNormalImpulse = contact.accumulatedNormalImpulse,
						accumulatedTangentImpulse = contact.accumulatedTangentImpulse
					};
				}
			}
		}

		[BurstCompile]
		private struct ClearJob : IJob
		{
			public NativeHashMap<TileMapContactKey, ContactCachedData> cache;

			public void Execute()
			{
				cache.Clear();
			}
		}
	}
}
