/*
 * Buckets entities into a sparse 2D grid of square cells keyed by integer cell coordinates, for
 * lookups by cell or by world position. AddToGrid files an entity under the cell holding its
 * bounds centre and under adjacent cells its bounds overlap. It returns a PartitionGridEntry
 * listing those cells, and RemoveFromGrid needs that same entry to find the entity again. Several
 * lookups create cells on demand, and each cell owns a native entity list. Clear, Dispose and
 * Deserialize therefore free those lists before the map is emptied or freed.
 */
using System;
using GGECS;
using GGUtil;
using GGUtil.Containers;
using GGUtil.Math;
using GGUtil.Serialization;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using AABB = GGUtil.Math.bounds;

namespace AldeTec.Misc
{
	/// <summary>
	/// One record per entity per occupied cell; AddToGrid adds the same record to every cell it
	/// uses, so removal matches on the entity alone.
	/// </summary>
	internal struct PartitionGridEntity
	{
		public ECSEntity entity;
		public int layerMask;
		public AABB bounds;
		public byte collisionLayer;

		public bool HasCollision()
		{
			// A collision layer of Byte.MaxValue marks an entity without collision.
			return collisionLayer != Byte.MaxValue;
		}
	}
	
	internal struct PartitionGridCell : IGGSerializable, IDisposable
	{
		public AABB bounds;
		public UnsafeNativeList<PartitionGridEntity> entities;

		public bool isCreated => entities.IsCreated;

		public void Serialize<T>(T writer) where T : IBinaryWriter
		{
			writer.WriteValue(bounds);
			writer.WriteList(entities);
		}

		/// <summary>
		/// Reads in the order Serialize wrote, bounds then list, and the list is allocated here
		/// with the caller's allocator.
		/// </summary>
		public void Deserialize<T>(T reader, Allocator allocator) where T : IBinaryReader
		{
			bounds = reader.ReadValue<AABB>();
			entities = new UnsafeNativeList<PartitionGridEntity>(allocator);
			reader.ReadList(entities);
		}

		public void Advance<T>(T reader) where T : IBinaryReader
		{
			reader.AdvanceValue<AABB>();
			reader.AdvanceList<T, PartitionGridEntity>();
		}

		public void Dispose()
		{
			entities.Dispose();
		}
	}

	internal struct PartitionGrid : IECSExternalData
	{
		/// <summary>
		/// Side length of a square cell in world units; ConvertPositionToCell divides positions by
		/// it.
		/// </summary>
		private float _cellSize;
		public float cellSize => _cellSize;
		
		/// <summary>
		/// Sparse: only cells some call has created exist, keyed by the coordinates
		/// ConvertPositionToCell produces.
		/// </summary>
		private NativeHashMap<int2, PartitionGridCell> _cells;
		private Allocator _allocator;
		
		/// <summary>
		/// Initial capacity of the map and also of each new cell's entity list.
		/// </summary>
		private const int DEFAULT_MAP_CAPACITY = 32;

		public bool isCreated => _cells.IsCreated;

		public PartitionGrid(float cellSize, Allocator allocator)
		{
			_cellSize = cellSize;
			_cells = new NativeHashMap<int2, PartitionGridCell>(DEFAULT_MAP_CAPACITY, allocator);
			_allocator = allocator;
		}

		/// <summary>
		/// Registers one entity and returns the cells it went into, which the caller keeps for
		/// RemoveFromGrid. Example with cellSize 10 and bounds (7,2) to (17,8): centre (12,5) gives
		/// cell (1,0). Left cell (0,0) spans x 0..10 and overlaps, so right is not tested. Bottom
		/// (1,-1) and top (1,1) miss in y, so no diagonal is added, and the entry holds (1,0) and
		/// (0,0).
		/// </summary>
		public PartitionGridEntry AddToGrid(ECSEntity entity, int layerMask, byte collisionLayer, AABB bounds)
		{
			PartitionGridEntity gridEntity = new PartitionGridEntity()
			{
				entity = entity,
				layerMask = layerMask,
				collisionLayer = collisionLayer,
				bounds = bounds,
			};
			// The centre picks the home cell, so the entity is always filed there whatever else it
			// overlaps.
			int2 gridCell = ConvertPositionToCell(bounds.center);
			PartitionGridCell gridCellData;
			if (!_cells.TryGetValue(gridCell, out gridCellData))
			{
				gridCellData = CreateGridCellAt(gridCell);
				_cells[gridCell] = gridCellData;
			}
			gridCellData.entities.Add(gridEntity);

			PartitionGridEntry newGridEntry = default;
			newGridEntry.AddEntry(gridCell);

			bool leftNeighbor = false;
			bool rightNeighbor = false;
			bool topNeighbor = false;
			bool bottomNeighbor = false;
			
			var leftNeighborCell = new int2(gridCell.x - 1, gridCell.y);
			var rightNeighborCell = new int2(gridCell.x + 1, gridCell.y);
			var bottomNeighborCell = new int2(gridCell.x, gridCell.y - 1);
			var topNeighborCell = new int2(gridCell.x, gridCell.y + 1);
			
			//Check left/right
			gridCellData = GetGridCellAt(leftNeighborCell);
			// Right is tested only when left misses, and bottom/top below work the same way, so at
			// most four cells are recorded. GetGridCellAt creates a missing neighbour, so these
			// tests can leave new empty cells in the map even when nothing overlaps.
			if (bounds.Intersects(gridCellData.bounds))
			{
				gridCellData.entities.Add(gridEntity);
				newGridEntry.AddEntry(leftNeighborCell);
				leftNeighbor = true;
			}
			else
			{
				gridCellData = GetGridCellAt(rightNeighborCell);
				if (bounds.Intersects(gridCellData.bounds))
				{
					gridCellData.entities.Add(gridEntity);
					newGridEntry.AddEntry(rightNeighborCell);
					rightNeighbor = true;
				}
			}
			
			//Check top/bottom
			gridCellData = GetGridCellAt(bottomNeighborCell);
			if (bounds.Intersects(gridCellData.bounds))
			{
				gridCellData.entities.Add(gridEntity);
				newGridEntry.AddEntry(bottomNeighborCell);
				bottomNeighbor = true;
			}
			else
			{
				gridCellData = GetGridCellAt(topNeighborCell);
				if (bounds.Intersects(gridCellData.bounds))
				{
					gridCellData.entities.Add(gridEntity);
					newGridEntry.AddEntry(topNeighborCell);
					topNeighbor = true;
				}
			}

			//Check the diagonal cells
			if (leftNeighbor)
			{
				// The corner cell gets no overlap test of its own: overlapping both the horizontal
				// and the vertical neighbour already means the bounds reach into the corner
				// between them.
				if (bottomNeighbor)
				{
					var leftBottomCell = new int2(gridCell.x - 1, gridCell.y - 1);
					gridCellData = GetGridCellAt(leftBottomCell);
					gridCellData.entities.Add(gridEntity);
					newGridEntry.AddEntry(leftBottomCell);
				}
				else if (topNeighbor)
				{
					var leftTopCell = new int2(gridCell.x - 1, gridCell.y + 1);
					gridCellData = GetGridCellAt(leftTopCell);
					gridCellData.entities.Add(gridEntity);
					newGridEntry.AddEntry(leftTopCell);
				}
			}
			else if (rightNeighbor)
			{
				if (bottomNeighbor)
				{
					var rightBottomCell = new int2(gridCell.x + 1, gridCell.y - 1);
					gridCellData = GetGridCellAt(rightBottomCell);
					gridCellData.entities.Add(gridEntity);
					newGridEntry.AddEntry(rightBottomCell);
				}
				else if (topNeighbor)
				{
					var rightTopCell = new int2(gridCell.x + 1, gridCell.y + 1);
					gridCellData = GetGridCellAt(rightTopCell);
					gridCellData.entities.Add(gridEntity);
					newGridEntry.AddEntry(rightTopCell);
				}
			}

			return newGridEntry;
		}

		/// <summary>
		/// Computes the cells AddToGrid would pick for these bounds, without adding the entity or
		/// creating cells. A side neighbour is only tested if it already exists, so one AddToGrid
		/// would have created is skipped here. A corner cell is still added whether or not it
		/// exists.
		/// </summary>
		public PartitionGridEntry GetGridEntry(AABB bounds)
		{
			int2 gridCell = ConvertPositionToCell(bounds.center);
			PartitionGridEntry gridEntry = default;
			gridEntry.AddEntry(gridCell);

			bool leftNeighbor = false;
			bool rightNeighbor = false;
			bool topNeighbor = false;
			bool bottomNeighbor = false;

			var leftNeighborCell = new int2(gridCell.x - 1, gridCell.y);
			var rightNeighborCell = new int2(gridCell.x + 1, gridCell.y);
			var bottomNeighborCell = new int2(gridCell.x, gridCell.y - 1);
			var topNeighborCell = new int2(gridCell.x, gridCell.y + 1);
			
			PartitionGridCell neighborCellData;
			//Check left/right
			if (TryGetGridCell(leftNeighborCell, out neighborCellData) && bounds.Intersects(neighborCellData.bounds))
			{
				gridEntry.AddEntry(leftNeighborCell);
				leftNeighbor = true;
			}
			else if (TryGetGridCell(rightNeighborCell, out neighborCellData))
			{
				if (bounds.Intersects(neighborCellData.bounds))
				{
					gridEntry.AddEntry(rightNeighborCell);
					rightNeighbor = true;
				}
			}

			//Check top/bottom
			if (TryGetGridCell(bottomNeighborCell, out neighborCellData) && bounds.Intersects(neighborCellData.bounds))
			{
				gridEntry.AddEntry(bottomNeighborCell);
				bottomNeighbor = true;
			}
			else if (TryGetGridCell(topNeighborCell, out neighborCellData))
			{
				if (bounds.Intersects(neighborCellData.bounds))
				{
					gridEntry.AddEntry(topNeighborCell);
					topNeighbor = true;
				}
			}
			
			//Check the diagonal cells
			if (leftNeighbor)
			{
				if (bottomNeighbor)
				{
					var leftBottomCell = new int2(gridCell.x - 1, gridCell.y - 1);
					gridEntry.AddEntry(leftBottomCell);
				}
				else if (topNeighbor)
				{
					var leftTopCell = new int2(gridCell.x - 1, gridCell.y + 1);
					gridEntry.AddEntry(leftTopCell);
				}
			}
			else if (rightNeighbor)
			{
				if (bottomNeighbor)
				{
					var rightBottomCell = new int2(gridCell.x + 1, gridCell.y - 1);
					gridEntry.AddEntry(rightBottomCell);
				}
				else if (topNeighbor)
				{
					var rightTopCell = new int2(gridCell.x + 1, gridCell.y + 1);
					gridEntry.AddEntry(rightTopCell);
				}
			}

			return gridEntry;
		}

		/// <summary>
		/// Builds an empty cell using the grid's allocator; the caller must store it in the map,
		/// since Clear and Dispose only free lists found there.
		/// </summary>
		private PartitionGridCell CreateGridCellAt(int2 cell)
		{
			return new PartitionGridCell()
			{
				entities = new UnsafeNativeList<PartitionGridEntity>(DEFAULT_MAP_CAPACITY, _allocator),
				bounds = GetCellBounds(cell)
			};
		}

		private PartitionGridCell GetGridCellAt(int2 cell)
		{
			PartitionGridCell cellData;
			if (!_cells.TryGetValue(cell, out cellData))
			{
				cellData = CreateGridCellAt(cell);
				_cells[cell] = cellData;
			}

			return cellData;
		}
		
		private bool TryGetGridCell(int2 cell, out PartitionGridCell gridCell)
		{
			return _cells.TryGetValue(cell, out gridCell);
		}

		/// <summary>
		/// Goes through GetEntitiesUnsafe, so asking for an unknown cell creates an empty one;
		/// TryGetEntities avoids that.
		/// </summary>
		public NativeArray<PartitionGridEntity> GetEntities(int2 cell)
		{
			return GetEntitiesUnsafe(cell).AsArray();
		}

		public NativeArray<PartitionGridEntity> GetEntities(float2 position)
		{
			return GetEntities(ConvertPositionToCell(position));
		}

		public bool TryGetEntities(int2 cell, out NativeArray<PartitionGridEntity> entities)
		{
			PartitionGridCell gridCell;
			if (_cells.TryGetValue(cell, out gridCell))
			{
				entities =  gridCell.entities.AsArray();
				return true;
			}

			entities = default;
			return false;
		}

		public UnsafeNativeList<PartitionGridEntity> GetEntitiesUnsafe(int2 cell)
		{
			return GetGridCellAt(cell).entities;
		}

		public UnsafeNativeList<PartitionGridEntity> GetEntitiesUnsafe(float2 position)
		{
			return GetEntitiesUnsafe(ConvertPositionToCell(position));
		}

		public bool TryGetEntitiesUnsafe(int2 cell, out UnsafeNativeList<PartitionGridEntity> entities)
		{
			PartitionGridCell gridCell;
			if (_cells.TryGetValue(cell, out gridCell))
			{
				entities = gridCell.entities;
				return true;
			}

			entities = default;
			return false;
		}

		public bool TryGetEntitiesUnsafe(float2 pos, out UnsafeNativeList<PartitionGridEntity> entities)
		{
			return TryGetEntitiesUnsafe(ConvertPositionToCell(pos), out entities);
		}

		/// <summary>
		/// Cell (cx, cy) spans cx*cellSize to (cx+1)*cellSize on each axis; with cellSize 10, cell
		/// (-1,2) spans (-10,20) to (0,30).
		/// </summary>
		public AABB GetCellBounds(int2 cell)
		{
			AABB bounds = default;
			float2 worldMin = new float2(cell.x * cellSize, cell.y * cellSize);
			bounds.SetMinMax(worldMin, worldMin + new float2(1, 1) * cellSize);
			return bounds;
		}

		/// <summary>
		/// Visits only the cells listed in the entry, so it must be the entry AddToGrid returned
		/// for this entity; the map indexer is used, so each listed cell is expected to exist.
		/// </summary>
		public void RemoveFromGrid(ECSEntity entity, PartitionGridEntry entry)
		{
			for (int i = 0, count = entry.entries.Count; i < count; i++)
			{
				var cell = entry.entries[i];
				var cellEntities = _cells[cell].entities;
				for (int j = 0, cellCount = cellEntities.Length; j < cellCount; j++)
				{
					// Only the first match per cell is removed, and the loop must stop there.
					// RemoveAtSwapBack moves the last element into slot j and shrinks the list, so
					// the cached count would run past its end. Entity order within a cell is not
					// kept.
					if (cellEntities[j].entity == entity)
					{
						cellEntities.RemoveAtSwapBack(j);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Floors rather than truncates, so negative positions land correctly: with cellSize 10, x
		/// = -0.5 gives -0.05, which floors to -1 rather than 0.
		/// </summary>
		public int2 ConvertPositionToCell(float2 position)
		{
			float2 pos = position / _cellSize;
			return new int2(MathUtil.FloorToInt(pos.x), MathUtil.FloorToInt(pos.y));
		}

		public bool DoesGridCellExistAt(int2 cell)
		{
			return _cells.ContainsKey(cell);
		}

		/// <summary>
		/// Each cell's list is disposed before the map is cleared, because clearing the map alone
		/// would not free them; the map itself stays allocated.
		/// </summary>
		public void Clear()
		{
			var cellValues = _cells.GetValueArray(Allocator.Temp);
			for (int i = 0, count = cellValues.Length; i < count; i++)
			{
				cellValues[i].Dispose();
			}
			cellValues.Dispose();
			_cells.Clear();
		}

		public void Dispose()
		{
			var cellValues = _cells.GetValueArray(Allocator.Temp);
			for (int i = 0, count = cellValues.Length; i < count; i++)
			{
				cellValues[i].Dispose();
			}
			cellValues.Dispose();
			_cells.Dispose();
		}

		/// <summary>
		/// Cell size is written before the cells, matching the order Deserialize reads.
		/// </summary>
		public void Serialize<T>(T writer) where T : IBinaryWriter
		{
			writer.WriteValue(_cellSize);
			writer.WriteSerializableHashMap(_cells);
		}

		public void Deserialize<T>(T reader) where T : IBinaryReader
		{
			// Frees the current cells first so their lists are not left behind once new cells are
			// read in. The map must already exist, as the constructor makes it, because cells are
			// read into it rather than into a new one.
			Clear();
			_cellSize = reader.ReadValue<float>();
			reader.ReadSerializableHashMap(_cells, _allocator);
		}
	}
}
