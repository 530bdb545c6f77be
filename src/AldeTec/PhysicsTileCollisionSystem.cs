/*
 * Owns the physics tile map and applies queued tile collision commands to it in a Burst job. The
 * constructor copies the configured tile insets into a persistent NativeArray and builds the
 * CollisionTileMap, which OnDestroyBufferSystem disposes. Other systems reach the map through
 * GetExternalData, and ScheduleClear, OnSerialize and OnDeserialize all act on that same instance.
 */
using GGECS;
using GGECS.Systems;
using AldeTec.Collision;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;

namespace AldeTec
{
    internal class PhysicsTileCollisionSystem : JobExternalDataBufferSystem<CollisionTileMap, PhysicsTileCollisionBuffer, EnqueuedTileCollision>, IClearSystem
    {
        private CollisionTileMap _tileMap;
        
        public PhysicsTileCollisionSystem(PhysicsSettings settings)
        {
            // A null inset list still yields an allocated, empty array, so both branches hand the
            // tile map a valid array.
            NativeArray<TileInset> tileInsets = default;
            
            if (settings.tileInsets != null)
            {
                tileInsets = new NativeArray<TileInset>(settings.tileInsets.Count, Allocator.Persistent,
                    NativeArrayOptions.ClearMemory);
                
                for (int i = 0; i < settings.tileInsets.Count; i++)
                {
                    tileInsets[i] = settings.tileInsets[i];
                }    
            }
            else
            {
                tileInsets = new NativeArray<TileInset>(0, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            }
            
            _tileMap = new CollisionTileMap(settings.tileMapCellSize, tileInsets, settings.tileMapRotationDegrees);
        }

        protected override void OnDestroyBufferSystem()
        {
            _tileMap.Dispose();
        }

        /// <summary>
        /// The same map is returned whether or not readOnly is set; the flag does not change what
        /// is handed out.
        /// </summary>
        public override CollisionTileMap GetExternalData(bool readOnly)
        {
            return _tileMap;
        }

        public override void UpdateBuffer(ref PhysicsTileCollisionBuffer buffer)
        {
            // this.buffer is the inherited field, not the parameter of the same name; the
            // parameter's queue is passed to it by ref.
            this.buffer.UpdateQueue(ref buffer.queue);
        }

        protected override PhysicsTileCollisionBuffer GetBuffer(CommandBufferQueue<EnqueuedTileCollision> queue)
        {
            return new PhysicsTileCollisionBuffer
            {
                queue = queue
            };
        }

        /// <summary>
        /// Chains the command-applying job after handle and returns the new handle, so later work
        /// waits for the tile edits.
        /// </summary>
        protected override JobHandle OnUpdateBuffer(BufferList<EnqueuedTileCollision> bufferList, JobHandle handle)
        {
            handle = BufferJobScheduler.Schedule(new ProcessBufferJob
            {
                tileMap = _tileMap
            }, bufferList, handle);

            return handle;
        }

        /// <summary>
        /// Drains the queue into a temporary list that is disposed once the processing job
        /// finishes; this method neither reads the list nor edits the tile map, and it stores the
        /// final handle as the system dependency.
        /// </summary>
        public void OnPredictBuffer()
        {
            JobHandle handle = GetSystemDependencies();
            NativeList<EnqueuedTileCollision> list = new NativeList<EnqueuedTileCollision>(Allocator.TempJob);
            handle = buffer.ScheduleProcessQueue(list, false, handle);
            handle = list.Dispose(handle);
            SetSystemDependencies(handle);
        }

        protected override void OnSerialize<T>(T writer)
        {
            _tileMap.Serialize(writer);
        }

        protected override void OnDeserialize<T>(T reader)
        {
            _tileMap.Deserialize(reader);
        }

        /// <summary>
        /// Callers chain on the returned handle to see the cleared map.
        /// </summary>
        public JobHandle ScheduleClear(JobHandle handle)
        {
            return new ClearJob
            {
                tileMap = _tileMap
            }.Schedule(handle);
        }

        [BurstCompile]
        private struct ProcessBufferJob : IJobForBuffer<EnqueuedTileCollision>
        {
            public CollisionTileMap tileMap;
            
            /// <summary>
            /// The value field is read as a layer for SetCollision and as a layer mask for
            /// SetCollisionLayers; RemoveCollision uses only the tile.
            /// </summary>
            public void Execute(EnqueuedTileCollision item, int index)
            {
                switch (item.action)
                {
                    case TileCollisionAction.SetCollision:
                        tileMap.SetCollision(item.tile, item.value, item.collision);
                        break;
                    case TileCollisionAction.SetCollisionLayers:
                        tileMap.SetCollisionLayers(item.tile, item.value);
                        break;
                    case TileCollisionAction.RemoveCollision:
                        tileMap.RemoveCollision(item.tile);
                        break;
                    default:
                        throw new System.ComponentModel.InvalidEnumArgumentException();
                }
            }
        }

        [BurstCompile]
        private struct ClearJob : IJob
        {
            public CollisionTileMap tileMap;

            public void Execute()
            {
                tileMap.Clear();
            }
        }
    }
}
