/*
 * Shared interfaces and enums for the physics code. The two contact-collection interfaces let
 * CollisionUtil add contacts or look up cached impulses through whichever job-specific struct
 * implements them.
 */
using System;
using System.Runtime.CompilerServices;
using GGECS;
using GGUtil.GGDebug;
using GGUtil.Math;
using GGUtil.Serialization;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace AldeTec
{
	internal interface IRayCastQuery
	{
		RigidbodyComp GetRigidbodyComp(ECSEntity entity);
		Collision.ColliderComp GetColliderComp(ECSEntity entity);
		Collision.TriggersComp GetTriggersComp(ECSEntity entity);
		bool HasColliderComp(ECSEntity entity);
		bool HasTriggersComp(ECSEntity entity);
	}

	internal interface IBodyGetterSetter
	{
		RigidbodyComp GetRigidbody(ECSEntity entity);
		void SetRigidbody(ECSEntity entity, RigidbodyComp body);
	}

	/// <summary>
	/// In the collision systems, broad-phase implementations use only AddContact, and narrow-phase
	/// ones use only TryGetContactData.
	/// </summary>
	internal interface IEntityContactCollection
	{
		void AddContact(Collision.EntityContact contact);
		bool TryGetContactData(ECSEntity entity1, ECSEntity entity2, out Collision.ContactCachedData data);
	}

	internal interface ITileMapContactCollection
	{
		void AddContact(Collision.TileMapContact contact);
		/// <summary>
		/// Tile lookups key on the entity plus integer cell coordinates.
		/// </summary>
		bool TryGetContactData(ECSEntity entity, int2 tile, out Collision.ContactCachedData data);
	}

	public enum ForceType : byte
	{
		Force,
		VelocityChange,
	}

	/// <summary>
	/// None is the enum's default value.
	/// </summary>
	internal enum SeparationSide
	{
		None,
		Up,
		Right,
		Down,
		Left,
	}

	[Serializable]
	public struct TileInset
	{
		[LayerDropdown]
		public int layer;
		public float cellSizeInset;
	}
}
