using Unity.Mathematics;
using GGECS.Triggers;
using AldeTec.Collision;

// ReSharper disable StringLiteralTypo

namespace AldeTec
{
	/// <summary>
	/// Actions a PhysicsTrigger can request. Values follow declaration order, so inserting or
	/// reordering members renumbers every later action for any data already storing them.
	/// </summary>
	public enum PhysicsBufferAction
	{
		AddForce,
		SetPosition,
		SetDrag,
		SetMass,
		SetTrigger,
		SetCollider,
		SetVelocity,
		SetKinematic,
		SetStatic,
		SetForce,
		Destroy,
	}

	/// <summary>
	/// A collision trigger that executes phys engine methods.
	/// </summary>
	public struct PhysicsTrigger : IECSTrigger
	{
		/// <summary>
		/// What action to execute on trigger execution.
		/// </summary>
		public PhysicsBufferAction action;
		/// <summary>
		/// A vector value
		/// (varies by actions).
		/// </summary>
		public float2 vectorValue;
		/// <summary>
		/// An int value,
		/// (varies on action).
		/// </summary>
		public int intValue;
		/// <summary>
		/// Does this trigger action apply to any entity
		/// on trigger check or just entites that match these colliders data?
		/// </summary>
		public ColliderData colData;
	}
}
