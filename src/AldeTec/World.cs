/*
 * Data types for the physics world: counts of awake, asleep and static entities for debugging,
 * plus queued tile-collision and partition-grid changes, each an action tag with the arguments it
 * carries.
 */
using GGECS;
using System;
using Unity.Mathematics;

namespace AldeTec
{
	[Serializable]
	public struct DebugWorldState
	{
		public int awakeEntities;
		public int asleepEntities;
		public int staticEntities;
	}

	internal enum TileCollisionAction : byte
	{
		SetCollision,
		SetCollisionLayers,
		RemoveCollision,
	}

	internal struct EnqueuedTileCollision
	{
		public TileCollisionAction action;
		public bool collision;
		public int2 tile;
		public int value;
	}

	internal enum PartitionGridAction
	{
		AddEntity,
		RemoveEntity,
		UpdateEntity,
	}

	internal struct QueuedUpdatePartitionGridAction
	{
		public ECSEntity entity;
		public PartitionGridAction action;
		public Misc.PartitionGridEntry gridEntry;
	}
}
