using GGECS;
using Unity.Burst;
using Unity.Mathematics;

namespace AldeTec
{
	/// <summary>
	/// invMass 0 is how static bodies are stored; SyncEntity writes 0 for every non-kinematic body.
	/// </summary>
	internal struct RigidbodyComp : IECSComponent
	{
		public float2 position;
		public float2 velocity;

		public float invMass;
		public float friction;
	}

	/// <summary>
	/// Tag of a static body.
	/// </summary>
	internal struct StaticComp : IECSComponent { }

	/// <summary>
	/// Tag of a sleeping body.
	/// </summary>
	internal struct AsleepComp : IECSComponent { }

	/// <summary>
	/// Tag of a body frozen out of the simulation.
	/// </summary>
	internal struct NotSimulatingComp : IECSComponent { }

	/// <summary>
	/// The component for kinematic body data.
	/// </summary>
	internal struct KinematicComp : IECSComponent
	{
		public float drag;
		public float2 force;
	}

	/// <summary>
	/// entry records where the entity sits in the grid. It must be passed back to RemoveFromGrid
	/// before re-adding the entity or dropping it.
	/// </summary>
	internal struct GridEntryComp : IECSComponent
	{
		public Misc.PartitionGridEntry entry;
	}

	/// <summary>
	/// The component for data on a body that may fall asleep on resting.
	/// </summary>
	internal struct SleepableComp : IECSComponent
	{
		public int lastFrameSolved;
		public float timeResting;
	}
}
