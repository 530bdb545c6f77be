/*
 * Keeps a sparse grid of collision cells laid over world space with a uniform tile size and a
 * rotation, where each cell maps to a bitmask of layers. World positions are divided by the tile
 * size, rotated into local space, then floored to integer cells. Cells whose mask becomes zero are
 * removed, so the map only stores cells that collide on some layer. Per-layer insets come from an
 * array the map keeps and disposes along with its hash map. The map is serialized as its raw hash
 * map, and its contents can be hashed on worker jobs to produce a checksum.
 */
using System;
using GGECS;
using GGUtil.Containers;
using GGUtil.Hash;
using GGUtil.Math;
using GGUtil.Serialization;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using FloatMath = GGUtil.Math.MathUtil;

namespace AldeTec.Collision
{
    internal struct CollisionTileMap : IECSExternalData, IDisposable
    {
        /// <summary>
        /// Cell to layer bitmask, where bit n set means layer n collides in that cell. SetCollision
        /// and SetCollisionLayers never leave an entry with a zero mask.
        /// </summary>
        private NativeHashMap<int2, int> _collisionMap;

        /// <summary>
        /// World units per cell. WorldToLocal divides by it and LocalToWorld multiplies by it, so a
        /// value of zero would give infinite local coordinates.
        /// </summary>
        private float _tileSize;

        /// <summary>
        /// GetTileInsetForLayerMask searches this array in order. Dispose releases it only when it
        /// was created.
        /// </summary>
        private NativeArray<TileInset> _tileInsets;

        /// <summary>
        /// Inverse of the rotation given to the constructor; it turns world directions into the
        /// map's local axes.
        /// </summary>
        private spinor _worldToLocalRot;

        /// <summary>
        /// The map's local up and right axes expressed as world directions.
        /// </summary>
        private float2 _normalUp;
        private float2 _normalRight;

        //  The physics simulation collision model makes the tile map only occupy
        //  0.5 in local space for each tile.  This is so that the corner points
        //  are the closest point described for the "tile" centered at (0.5, 0.5).
        private const float LOCAL_TILE_HALF_SIZE = 0.5f;

        public float tileSize => _tileSize;
        
        public spinor worldToLocalRot => _worldToLocalRot;

        public spinor localToWorldRot => _worldToLocalRot.inverse;

        public float2 normalUp => _normalUp;
        
        public float2 normalRight => _normalRight;

        public bool isCreated => _collisionMap.IsCreated;

        /// <summary>
        /// The capacity of 10000 is only a starting size, because the hash map grows on insert. The
        /// inset array handle is kept, not copied, so its memory is released by this map's Dispose.
        /// </summary>
        public CollisionTileMap(float tileSize, NativeArray<TileInset> tileInsets, float rotationDegrees)
        {
            _tileSize = tileSize;
            _tileInsets = tileInsets;
            spinor rot = spinor.FromDegrees(rotationDegrees);
            _worldToLocalRot = rot.inverse;
            _collisionMap = new NativeHashMap<int2, int>(10000, Allocator.Persistent);
            // Rotating the unit axes by the forward rotation, not its inverse, gives the world
            // direction of each local axis.
            _normalUp = rot * FloatMath.UP;
            _normalRight = rot * FloatMath.RIGHT;
        }

        /// <summary>
        /// Returns the inset for the cell.  Inset is zero if there is no collision or layer
        /// inset has not been defined.
        /// </summary>
        public float GetTileInset(int2 cell)
        {
            // An empty cell gives mask 0, which matches no inset entry, so the result is 0.
            int mask = this.GetCollisionLayers(cell);
            return GetTileInsetForLayerMask(mask);
        }

        /// <summary>
        /// Returns the inset for the layer.  Inset is zero if there is no collision or layer
        /// inset has not been defined.
        /// </summary>
        public float GetTileInsetForLayer(int layer)
        {
            // Builds a one-bit mask; for example, layer 3 gives 0b1000.
            int mask = 1 << layer;
            return GetTileInsetForLayerMask(mask);
        }

        /// <summary>
        /// Returns the inset for the layer.  Inset is zero if there is no collision or layer
        /// inset has not been defined.
        /// </summary>
        public float GetTileInsetForLayerMask(int layerMask)
        {
            if (_tileInsets.IsCreated)
            {
                // The first entry in array order whose layer bit passes the test wins. When a mask
                // holds several layers that have insets, the array order decides the result.
                for (int i = 0; i < _tileInsets.Length; ++i)
                {
                    if ((layerMask & (1 << _tileInsets[i].layer)) > 0)
                    {
                        return _tileInsets[i].cellSizeInset;
                    }
                }
            }

            return 0;
        }

        public void SetCollision(int2 cell, int layer, bool collision)
        {
            // A missing cell leaves mask at 0, so the bit is set or cleared on an empty mask.
            _collisionMap.TryGetValue(cell, out int mask);

            if (collision)
            {
                mask |= (1 << layer);

                // TryAdd fails when the cell already exists; the indexer then overwrites the
                // stored mask.
                if (!_collisionMap.TryAdd(cell, mask))
                {
                    _collisionMap[cell] = mask;
                }
            }
            else
            {
                mask &= ~(1 << layer);

                // Example: mask 0b101 with layer 2 cleared becomes 0b001 and is stored again.
                // Clearing layer 0 after that gives 0, and the cell is removed.
                if (mask == 0)
                {
                    //  Handles removal in an alloc free way.
                    if (_collisionMap.ContainsKey(cell))
                    {
                        _collisionMap.Remove(cell);
                    }
                }
                else
                {
                    if (!_collisionMap.TryAdd(cell, mask))
                    {
                        _collisionMap[cell] = mask;
                    }
                }
            }
        }

        public void SetCollisionLayers(int2 cell, int layerMask)
        {
            // A zero mask removes the cell instead of storing it, which keeps the no-empty-entries
            // rule. Any other mask replaces the whole stored mask rather than merging bits with
            // it.
            if (layerMask == 0)
            {
                RemoveCollision(cell);

                return;
            }

            _collisionMap[cell] = layerMask;
        }

        public int GetCollisionLayers(int2 cell)
        {
            if (_collisionMap.TryGetValue(cell, out int mask))
            {
                return mask;
            }

            return 0;
        }

        public void RemoveCollision(int2 cell)
        {
            if (_collisionMap.ContainsKey(cell))
            {
                _collisionMap.Remove(cell);
            }
        }

        public bool HasCollision(int2 cell, int layerMask)
        {
            // A missing cell has no layers, so every layer mask misses it.
            if (!_collisionMap.TryGetValue(cell, out int mask))
            {
                return false;
            }

            // True when the masks share at least one bit; for example, layerMask 0b110 against a
            // stored 0b010 gives true.
            return (layerMask & mask) != 0;
        }

        public bool HasCollisionWorld(float2 pos, int layerMask)
        {
            // The order matters: the position is scaled and rotated into local space first, then
            // floored to a cell.
            return HasCollision(this.LocalToCell(WorldToLocal(pos)), layerMask);
        }

        public int2 LocalToCell(float2 position)
        {
            // Flooring rather than truncating sends negative coordinates downward, so local (-0.5,
            // 1.2) gives cell (-1, 1).
            return new int2(FloatMath.FloorToInt(position.x), FloatMath.FloorToInt(position.y));
        }

        public float2 CellToLocal(int2 cell)
        {
            // Goes the opposite way to LocalToCell: cell (-1, 1) gives local (-0.5, 1.5).
            return new float2(cell.x + LOCAL_TILE_HALF_SIZE, cell.y + LOCAL_TILE_HALF_SIZE);
        }

        public float2 WorldToLocal(float2 position)
        {
            // Scales first, then rotates. With tile size 2 and no rotation, world (3, -1) gives
            // local (1.5, -0.5), which LocalToCell turns into cell (1, -1).
            return _worldToLocalRot * (position / _tileSize);
        }

        public float2 LocalToWorld(float2 position)
        {
            // Reverses WorldToLocal by rotating back and then multiplying by the tile size.
            return _worldToLocalRot.inverse * position * _tileSize;
        }
        
        public bounds WorldToLocal(bounds bounds)
        {
            // Scaling center and extents by the same factor scales the box about the origin, which
            // matches the point form of WorldToLocal.
            bounds.center /= _tileSize;
            bounds.extents /= _tileSize;

            // All four corners are rotated and wrapped in a new axis-aligned box. Unless the
            // rotation is a multiple of 90 degrees, the result is larger than the rotated box
            // itself.
            float2 min = _worldToLocalRot * bounds.min;
            float2 tr = _worldToLocalRot * new float2(bounds.min.x, bounds.max.y);
            float2 max = _worldToLocalRot * bounds.max;
            float2 br = _worldToLocalRot * new float2(bounds.max.x, bounds.min.y);

            bounds local = new bounds(min, float2.zero);
            local.Encapsulate(tr);
            local.Encapsulate(max);
            local.Encapsulate(br);

            return local;
        }
        
        public bounds LocalToWorld(bounds bounds)
        {
            // Uses the same corner method as the world-to-local overload, but here rotation
            // happens before scaling.
            spinor localToWorldRot = _worldToLocalRot.inverse;
            float2 min = localToWorldRot * bounds.min;
            float2 tr = localToWorldRot * new float2(bounds.min.x, bounds.max.y);
            float2 max = localToWorldRot * bounds.max;
            float2 br = localToWorldRot * new float2(bounds.max.x, bounds.min.y);

            bounds local = new bounds(min, float2.zero);
            local.Encapsulate(tr);
            local.Encapsulate(max);
            local.Encapsulate(br);

            local.center *= _tileSize;
            local.extents *= _tileSize;

            return local;
        }

        public void Clear()
        {
            // Removes every cell but keeps the map allocated, so it can be filled again without a
            // new allocation.
            _collisionMap.Clear();
        }
        
        public void Dispose()
        {
            _collisionMap.Dispose();
            if (_tileInsets.IsCreated)
            {
                _tileInsets.Dispose();
            }
        }
        
        public void Serialize<T>(T writer) where T : IBinaryWriter
        {
			writer.WriteHashMap(_collisionMap);
        }
        
        public void Deserialize<T>(T reader) where T : IBinaryReader
        {
            // Clearing first drops the cells that were present before the read. The map must
            // already exist, since it is read into rather than created here.
            Clear();
            
            reader.ReadHashMap(_collisionMap);
        }
        
        public JobHandle ScheduleGetChecksum(NativeItem<uint> result, JobHandle handle)
        {
            // Keys and values are copied into TempJob arrays. The final dependency disposes them
            // after both checksum jobs and the combine job are done.
            NativeArray<int2> keys = _collisionMap.GetKeyArray(Allocator.TempJob);
            NativeArray<int> values = _collisionMap.GetValueArray(Allocator.TempJob);

            NativeItem<uint> tempResult0 = new NativeItem<uint>(Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
            NativeItem<uint> tempResult1 = new NativeItem<uint>(Allocator.TempJob, NativeArrayOptions.UninitializedMemory);

            // Both checksum jobs depend only on the incoming handle, so they can run side by side,
            // and the combine job waits for both.
            JobHandle handle0 = GGHash.ScheduleCalculateChecksum(keys, tempResult0, handle);
            JobHandle handle1 = GGHash.ScheduleCalculateChecksum(values, tempResult1, handle);

            handle = JobHandle.CombineDependencies(handle0, handle1);

            handle = GGHash.ScheduleCombineHashes(tempResult0, tempResult1, result, handle);

            handle = JobHandle.CombineDependencies(keys.Dispose(handle),
                values.Dispose(handle),
                JobHandle.CombineDependencies(tempResult0.Dispose(handle), tempResult1.Dispose(handle)));
            // Callers must complete this handle before reading result.
            return handle;
        }
    }
}
