using GGUtil.Misc;
using GGUtil.Math;
using System;
using Unity.Mathematics;
namespace AldeTec
{
	/// <summary>
	/// A simple data structure of physics entity state data.
	/// </summary>
	[Serializable]
	public struct PhysicsState
	{
		/// <summary>
		/// The physics entity this data is describing.
		/// </summary>
		[NonSerialized] public PhysicsEntity entity;
		/// <summary>
		/// The physics entities world position. 
		/// </summary>
		public float2 position;
		/// <summary>
		/// The physics entities velocity.
		/// </summary>
		public float2 velocity;
		/// <summary>
		/// The physics entities collider.
		/// </summary>
		public ColliderState colliderState;
		/// <summary>
		/// The physics entities list of trigger colliders.
		/// </summary>
		public ValueTypeList4<ColliderState> triggersState;
		/// <summary>
		/// The axis aligned bounds that encapsulates the physic entities colliders.
		/// </summary>
		public bounds bounds;
		/// <summary>
		/// The physics entities inverse mass.
		/// </summary>
		public float invMass;
		/// <summary>
		/// The physics entities drag.
		/// </summary>
		public float drag;
		/// <summary>
		/// The physics entities friction.
		/// </summary>
		public float friction;
		/// <summary>
		/// Is the physics entity simulated by a kinematic body state simulator?
		/// </summary>
		public bool isKinematic;
		/// <summary>
		/// Can this physics entity fall asleep while resting?
		/// </summary>
		public bool isSleepable;
		/// <summary>
		/// Is this physics entity asleep?
		/// </summary>
		public bool isAsleep;
		/// <summary>
		/// Is this physics entity simulating at all?
		/// </summary>
		public bool isSimulating;
	}
}
