/*
 * Links a Unity object to an entity in a PhysicsWorld and keeps the two in step. Before an entity
 * exists, GetPhysicsEntityDesc turns the inspector fields and the prefab's enabled colliders into
 * the description entities are created from. After AssociateWithPhysics, child collider components
 * are bound to the entity's collision and trigger ids. OnValidate pushes inspector edits to the
 * world, and CheckForColliderBehaviourUpdates pulls state back, rebuilding collider components
 * that no longer match. Physics calls first check that the world and entity are still valid.
 */
using System;
using System.Collections.Generic;
using GGECS;
using AldeTec.Collision;
using GGUtil;
using Sirenix.Utilities;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace AldeTec.Unity
{
	public class GGRigidBody : MonoBehaviour
	{
		public bool isSleepable = true;
		
		/// <summary>
		/// Read-only in the inspector while a mass override component supplies the mass; GetInvMass
		/// then ignores this field.
		/// </summary>
		[ReadOnlyIfAttribute("IsMassOverridden")]
		[GGUtil.Inverse("Mass")]
		public float invMass = 1;

		public float drag = 1;
		public float friction = 1;
	
		/// <summary>
		/// Only compared against the world's simulating flag in OnValidate; nothing in this class
		/// changes it.
		/// </summary>
		private bool isSimulating = true;
		public bool isKinematic = false;
		public bool collidersAreDynamicallySet = false;
		public bool isAsleep;
		public Vector2 velocity;

		/// <summary>
		/// Raised by this class only while it destroys or adds collider components during a resync,
		/// and lowered right after.
		/// </summary>
		public bool disableColliderUpdates { get; private set; }

		public PhysicsEntity entity { get; private set; }
		public PhysicsWorld world { get; private set; }
		public bool associatedWithPhysics { get; private set; }

		private int _physicsEntityId;
		private GGColliderBase _colliderBehaviour;
		/// <summary>
		/// Trigger components keyed by the collider id the physics world assigned to each.
		/// </summary>
		private Dictionary<uint, GGColliderBase> _triggerBehaviours = new Dictionary<uint, GGColliderBase>();
		/// <summary>
		/// Static scratch list shared by every instance and refilled on each association, so its
		/// contents only matter inside AssociateBehavioursWithPhysics.
		/// </summary>
		private static List<GGColliderBase> _colliderCache = new List<GGColliderBase>();

		[NonSerialized]
		private PhysicsEntityDesc _entityDesc;
		[NonSerialized]
		private bool _entityDescInitialized;
		/// <summary>
		/// Filled once on first use and never rebuilt, so colliders enabled or activated later are
		/// not part of the description.
		/// </summary>
		[NonSerialized]
		private List<GGColliderBase> _prefabColliders;

		private bool IsMassOverridden()
		{
			return GetComponent<IGGRigidbodyMassOverrideComponent>() != null;
		}

		/// <summary>
		/// Shows mass as the reciprocal of the inverse mass: an override returning 0.25 is shown as
		/// 4.
		/// </summary>
		private string GetMassOverrideWarning()
		{
			return string.Format("Mass being overridden by {0} ({1})",
				GetComponent<IGGRigidbodyMassOverrideComponent>().GetType().GetNiceName(), 1 / GetInvMass());
		}

		/// <summary>
		/// A mass override component on the same object wins over the invMass field.
		/// </summary>
		private float GetInvMass()
		{
			var massOverride = GetComponent<IGGRigidbodyMassOverrideComponent>();
			if (massOverride != null)
			{
				return massOverride.GetInvMass();
			}

			return invMass;
		}

		public void AssociateWithPhysics(PhysicsWorld physicsWorld, PhysicsEntity physicsEntity)
		{
			this.entity = physicsEntity;
			this.world = physicsWorld;
			this.associatedWithPhysics = true;
			// Must come after the entity property is set: AssociateBehavioursWithPhysics reads the
			// physics state through that property, not through its parameter.
			AssociateBehavioursWithPhysics(physicsEntity, physicsWorld);
		}

		/// <summary>
		/// Resets each bound component's collider id to 0 and forgets the world, but removes
		/// nothing from the world itself.
		/// </summary>
		public void UnassociateWithPhysics()
		{
			if (_colliderBehaviour != null)
			{
				_colliderBehaviour.SetColliderId(0);
			}
			foreach (var triggerBehaviourPair in _triggerBehaviours)
			{
				triggerBehaviourPair.Value.SetColliderId(0);
			}
			entity = default;
			world = null;
			associatedWithPhysics = false;
		}

		public PhysicsEntity CreatePhysicsEntity(PhysicsWorld physicsWorld, float2 position)
		{
			var entities = CreatePhysicsEntities(physicsWorld, 1, position, Allocator.Temp);
			var physicsEntity = entities[0];
			entities.Dispose();
			return physicsEntity;
		}

		public NativeArray<PhysicsEntity> CreatePhysicsEntities(PhysicsWorld physicsWorld, int count, float2 position, Allocator allocator)
		{
			// Uninitialized memory is fine since the loop writes every slot. All entities share
			// one description and start at the same position, and the caller must dispose the
			// returned array.
			var result = new NativeArray<PhysicsEntity>(count, allocator, NativeArrayOptions.UninitializedMemory);
			var entityDesc = GetPhysicsEntityDesc();
			for (int i = 0; i < count; i++)
			{
				result[i] = physicsWorld.CreateEntity(entityDesc, position);
			}

			return result;
		}

		/// <summary>
		/// Fills the description from the current fields while the initialized flag is unset. The
		/// first prefab collider marked for collision becomes the collision shape, and any later
		/// one is logged and dropped. Other colliders become triggers, and a trigger equal to one
		/// already listed is logged and dropped. With no collision collider, the default
		/// ColliderData stays.
		/// </summary>
		public PhysicsEntityDesc GetPhysicsEntityDesc()
		{
			if (!_entityDescInitialized)
			{
				_entityDesc = new PhysicsEntityDesc();
				_entityDesc.isKinematic = this.isKinematic;
				_entityDesc.invMass = GetInvMass();
				_entityDesc.drag = drag;
				_entityDesc.friction = friction;
				_entityDesc.isSleepable = isSleepable;
				_entityDesc.collisionData = new ColliderData();
				_entityDesc.triggerDatas.Clear();
				
				var prefabColliders = GetPrefabColliders();
				bool hasCollider = false;
				foreach (var collider in prefabColliders)
				{
					var colliderData = collider.GetColliderData();
					if (collider.forCollision)
					{
						if (!hasCollider)
						{
							_entityDesc.collisionData = colliderData;
							hasCollider = true;
						}
						else
						{
							Debug.LogError("Multiple colliders were detected on " + gameObject.name + ". Only one collider is allowed, discarding second collider data!", gameObject);
						}
					}
					else if (!_entityDesc.triggerDatas.Contains(colliderData))
					{
						_entityDesc.triggerDatas.Add(colliderData);
					}
					else
					{
						Debug.LogError("Multiple of the same trigger were detected on " + gameObject.name + ". Discarding one of them.", gameObject);
					}
				}
			}

			return _entityDesc;
		}

		public NativeCreatePhysicsEntityDesc CreatePhysicsEntityDesc(Allocator allocator)
		{
			return new NativeCreatePhysicsEntityDesc(GetPhysicsEntityDesc(), allocator);
		}

		private List<GGColliderBase> GetPrefabColliders()
		{
			if (_prefabColliders == null)
			{
				_prefabColliders = new List<GGColliderBase>();
				var prefabColliders = ECSUtil.GetComponentsInPrefab<GGColliderBase>(gameObject);
				foreach (var collider in prefabColliders)
				{
					// activeSelf checks only the collider's own GameObject, not whether its
					// parents are active.
					if (collider.enabled && collider.gameObject.activeSelf)
					{
						_prefabColliders.Add(collider);
					}
				}
			}

			return _prefabColliders;
		}

		private void OnValidate()
		{
			if (!Application.isPlaying)
			{
				return;
			}

			// IsEntityValid also fails when not associated and clears a stale association, so it
			// must run before any world access.
			if (!IsEntityValid())
			{
				return;
			}

			if (!associatedWithPhysics)
			{
				return;
			}

			var state = world.GetState(entity);
			// Settings are pushed only where the world's state differs from the fields, except
			// drag (while kinematic) and friction, which are always set.
			if (state.isSimulating != isSimulating)
			{
				world.SetIsSimulating(entity, isSimulating);
			}

			if (state.isKinematic != isKinematic)
			{
				// Turning kinematic on passes mass as 1 / inverse mass (invMass 0.25 gives 4) plus
				// drag; turning it off calls SetStatic.
				if (isKinematic)
				{
					world.SetKinematic(entity, 1f / GetInvMass(), drag);
				}
				else
				{
					world.SetStatic(entity);
				}
			}
			
			// Sleepability, mass and drag are pushed only while kinematic, mirroring
			// CheckForColliderBehaviourUpdates, which reads them back only then.
			if (isKinematic)
			{
				if (state.isSleepable != isSleepable)
				{
					world.SetSleepable(entity, isSleepable);
				}

				if (state.invMass != GetInvMass())
				{
					world.SetMass(entity, 1f / GetInvMass());
				}

				world.SetDrag(entity, drag);
			}

			world.SetFriction(entity, friction);
		}

		private void OnInspectorGUI()
		{
			if (!Application.isPlaying)
			{
				return;
			}

			if (!IsEntityValid())
			{
				return;
			}

			if (!associatedWithPhysics)
			{
				return;
			}

			CheckForColliderBehaviourUpdates();
		}

		/// <summary>
		/// Returns false when not associated. If the world is gone or invalid, or no longer knows
		/// the entity, the association is cleared here, so later calls fail at the first check
		/// without touching the world.
		/// </summary>
		private bool IsEntityValid()
		{
			if (!associatedWithPhysics)
			{
				return false;
			}

			if (world == null || !world.isValid || !world.IsEntityValid(entity))
			{
				if (associatedWithPhysics) //All of this check should've been handled the frame when we found out that our entity was invalid.
				{
					associatedWithPhysics = false;
					entity = PhysicsEntity.invalid;
					world = null;
				}
				return false;
			}

			return true;
		}
		
		/// <summary>
		/// Copies the world's state into the inspector fields, then resyncs the collider components
		/// if any of these hold: the collision data differs from the bound component, physics has a
		/// collider but none is bound, trigger counts differ, or a trigger id is unbound or its
		/// data differs.
		/// </summary>
		internal void CheckForColliderBehaviourUpdates()
		{
			if (!IsEntityValid())
			{
				return;
			}

			var state = world.GetState(entity);
			velocity = state.velocity;
			isAsleep = state.isAsleep;
			
			isKinematic = state.isKinematic;
			if (isKinematic)
			{
				isSleepable = state.isSleepable;
				invMass = state.invMass;
				drag = state.drag;
			}

			friction = state.friction;

			bool needsUpdate = false;
			if (_colliderBehaviour != null)
			{
				if (!state.colliderState.colliderData.Equals(_colliderBehaviour.GetColliderData()))
				{
					needsUpdate = true;
				}
			}
			else if (state.colliderState.colliderData.type != ColliderType.None)
			{
				needsUpdate = true;
			}

			if (state.triggersState.Count != _triggerBehaviours.Count)
			{
				needsUpdate = true;
			}
			else
			{
				for (int i = 0; i < state.triggersState.Count; i++)
				{
					var triggerState = state.triggersState[i].colliderData;
					var colliderId = state.triggersState[i].colliderId;
					if (!_triggerBehaviours.ContainsKey(colliderId) || !triggerState.Equals(_triggerBehaviours[colliderId].GetColliderData()))
					{
						needsUpdate = true;
					}
				}
			}

			if (needsUpdate)
			{
				UpdateColliderBehavioursFromPhysics(state);
			}
		}

		/// <summary>
		/// Binds by position: the first enabled collision component gets the collision id, and
		/// later collision components stay unbound. The n-th enabled trigger component gets the id
		/// of the n-th trigger state, and one past the state's trigger count is logged and skipped.
		/// Data mismatches are logged unless collidersAreDynamicallySet, but the id is assigned
		/// either way.
		/// </summary>
		private void AssociateBehavioursWithPhysics(PhysicsEntity physicsEntity, PhysicsWorld physicsWorld)
		{
			_physicsEntityId = physicsEntity.ecsEntity.index;
			
			var state = physicsWorld.GetState(entity);

			// The false argument leaves out inactive children; disabled components are left out by
			// the check below.
			GetComponentsInChildren(false, _colliderCache);
			int triggerIndex = 0;
			_colliderBehaviour = null;
			_triggerBehaviours = new Dictionary<uint, GGColliderBase>();
			bool foundCollisionCollider = false;
			for (int i = 0; i < _colliderCache.Count; i++)
			{
				var collider = _colliderCache[i];
				if (collider.enabled)
				{
					var colliderData = collider.GetColliderData();
					if (collider.forCollision)
					{
						if (!foundCollisionCollider)
						{
							if (!collidersAreDynamicallySet && !colliderData.Equals(state.colliderState.colliderData))
							{
								Debug.LogError($"The collider on object {this} (physEntity: {physicsEntity}) doesn't match the runtime collider on this entity, and it's not marked as dynamic!\nAsset: {colliderData}\nRuntime:{state.colliderState.colliderData}", this);
							}
							collider.SetColliderId(state.colliderState.colliderId);
							_colliderBehaviour = collider;
							foundCollisionCollider = true;
						}
					}
					else
					{
						if (triggerIndex >= state.triggersState.Count)
						{
							Debug.LogError($"Trying to associate trigger {collider} with index {triggerIndex}, but {this} only has {state.triggersState.Count} triggers", this);
							triggerIndex++;
							continue;
						}
						var triggerState = state.triggersState[triggerIndex];
						if (!collidersAreDynamicallySet && !colliderData.Equals(triggerState.colliderData))
						{
							Debug.LogError($"Trigger {i} on object {this} (physEntity: {physicsEntity}) doesn't match the runtime collider on this entity, and it's not marked as dynamic!\nAsset: {colliderData}\nRuntime:{triggerState.colliderData}", this);
						}
						collider.SetColliderId(triggerState.colliderId);
						_triggerBehaviours.Add(triggerState.colliderId, collider);
						triggerIndex++;
					}
				}
			}
		}

		/// <summary>
		/// Only one collision collider may be registered; on success the world's id is stored on
		/// the component. Outside play mode, or with an invalid world or entity, it returns false
		/// and changes nothing.
		/// </summary>
		internal bool AddCollisionCollider(GGColliderBase collider)
		{
			if (_colliderBehaviour != null)
			{
				return false;
			}

			if (world == null || !world.isValid || !world.IsEntityValid(entity)
				       || !Application.isPlaying) //Can't update physics, since we're editing.
			{
				return false;
			}

			var result = world.AddCollisionCollider(entity, collider.GetColliderData());
			collider.SetColliderId(result);
			_colliderBehaviour = collider;
			return true;
		}

		/// <summary>
		/// A component is rejected if its current collider id is already a key; on success the
		/// world-assigned id becomes both its id and its key.
		/// </summary>
		internal bool AddTriggerCollider(GGColliderBase collider)
		{
			if (_triggerBehaviours.ContainsKey(collider.colliderId))
			{
				return false;
			}
			
			if (world == null || !world.isValid || !world.IsEntityValid(entity)
				       || !Application.isPlaying) //Can't update physics, since we're editing.
			{
				return false;
			}

			var result = world.AddTrigger(entity, collider.GetColliderData());
			collider.SetColliderId(result);
			_triggerBehaviours.Add(result, collider);
			return true;
		}

		/// <summary>
		/// Logs and returns if the component is not the registered one; outside play mode or with
		/// an invalid world the registration is kept.
		/// </summary>
		internal void RemoveCollisionCollider(GGColliderBase collider)
		{
			if (_colliderBehaviour != collider)
			{
				Debug.LogError("Could not remove collision collider. This collider was not registered to the entity!");
				return;
			}

			if (world == null || !world.isValid || !world.IsEntityValid(entity)
				       || !Application.isPlaying) //Can't update physics, since we're editing.
			{
				return;
			}

			world.RemoveCollisionCollider(entity, collider.colliderId);
			_colliderBehaviour = null;
		}

		internal void RemoveTriggerCollider(GGColliderBase collider)
		{
			if (!_triggerBehaviours.ContainsKey(collider.colliderId))
			{
				Debug.LogError("Could not remove trigger collider. This collider was not registered to the entity!");
				return;
			}

			if (world == null || !world.isValid || !world.IsEntityValid(entity)
			                  || !Application.isPlaying) //Can't update physics, since we're editing.
			{
				return;
			}

			world.RemoveTrigger(entity, collider.colliderId);
			_triggerBehaviours.Remove(collider.colliderId);
		}

		/// <summary>
		/// Sends the component's current data to the world under its stored id, as a collision
		/// collider or a trigger by its forCollision flag; a null component is ignored.
		/// </summary>
		internal void UpdatePhysicsColliderFromBehaviour(GGColliderBase collider)
		{
			if (world == null || !world.isValid || !world.IsEntityValid(entity)
			       || !Application.isPlaying) //Can't update physics, since we're editing.
			{
				return;
			}
			
			if (collider != null)
			{
				var colliderData = collider.GetColliderData();
				var colliderId = collider.colliderId;
				if (collider.forCollision)
				{
					world.UpdateCollisionCollider(entity, colliderId, colliderData);
				}
				else
				{
					world.UpdateTrigger(entity, colliderId, colliderData);
				}
			}
		}

		/// <summary>
		/// Makes the components match the physics state. The collision component is updated in
		/// place when id and type match; otherwise it is destroyed and rebuilt on the same
		/// GameObject. Each trigger is handled the same way, new trigger ids get new components,
		/// and components whose id left the state are destroyed.
		/// </summary>
		private void UpdateColliderBehavioursFromPhysics(PhysicsState state)
		{
			var physColliderState = state.colliderState;
			GameObject existingParent = null;
			bool needToCreateNewBehaviour = true;
			if (_colliderBehaviour != null)
			{
				//Determine if we can just update the collider data, or if we need to destroy and rebuild
				var colliderType = _colliderBehaviour.GetColliderData().type;
				if (physColliderState.colliderId != _colliderBehaviour.colliderId || physColliderState.colliderData.type != colliderType)
				{
					disableColliderUpdates = true;
					existingParent = _colliderBehaviour.gameObject;
					// The destroyed component's GameObject is kept as the parent for its
					// replacement.
					DestroyImmediate(_colliderBehaviour);
					_colliderBehaviour = null;
					disableColliderUpdates = false;
				}
				else
				{
					needToCreateNewBehaviour = false;
					_colliderBehaviour.SetColliderData(physColliderState.colliderData, false);
				}
			}

			if (needToCreateNewBehaviour)
			{
				_colliderBehaviour = CreateBehaviourFromState(physColliderState, false, existingParent);
			}
			
			var updatedTriggers = new HashSet<uint>();
			for (int i = 0; i < state.triggersState.Count; i++)
			{
				var physTriggerColliderId = state.triggersState[i].colliderId;
				updatedTriggers.Add(physTriggerColliderId);
				bool needToCreateNewTrigBehaviour = true;
				var physTriggerColliderData = state.triggersState[i].colliderData;
				if (_triggerBehaviours.ContainsKey(physTriggerColliderId))
				{
					var colliderType = _triggerBehaviours[physTriggerColliderId].GetColliderData().type;
					if (physTriggerColliderData.type != colliderType)
					{
						disableColliderUpdates = true;
						// existingParent is not reset per trigger, so after any destroy, every
						// behaviour created later in this call is placed on that same GameObject.
						existingParent = _triggerBehaviours[physTriggerColliderId].gameObject;
						DestroyImmediate(_triggerBehaviours[physTriggerColliderId]);
						_triggerBehaviours.Remove(physTriggerColliderId);
						disableColliderUpdates = false;
					}
					else
					{
						needToCreateNewTrigBehaviour = false;
						_triggerBehaviours[physTriggerColliderId].SetColliderData(physTriggerColliderData, true);
					}
				}

				if (needToCreateNewTrigBehaviour)
				{
					var triggerBehaviour = CreateBehaviourFromState(state.triggersState[i], true, existingParent);
					_triggerBehaviours.Add(physTriggerColliderId, triggerBehaviour);
				}
			}

			// Ids are collected first because removing from a Dictionary while enumerating it
			// throws.
			var triggersToDestroy = new List<uint>();
			foreach (var triggerBehaviourPair in _triggerBehaviours)
			{
				if (!updatedTriggers.Contains(triggerBehaviourPair.Key))
				{
					triggersToDestroy.Add(triggerBehaviourPair.Key);
				}
			}

			disableColliderUpdates = true;
			foreach (var trigger in triggersToDestroy)
			{
				DestroyImmediate(_triggerBehaviours[trigger]);
				_triggerBehaviours.Remove(trigger);
			}
			disableColliderUpdates = false;
		}

		/// <summary>
		/// Returns null for ColliderType.None, which leaves _colliderBehaviour unset when physics
		/// has no collision collider. Without a parent, a new child GameObject named after the type
		/// is made under this transform. Data and id are applied after the flag is lowered.
		/// </summary>
		private GGColliderBase CreateBehaviourFromState(ColliderState colliderState, bool isTrigger, GameObject parent = null)
		{
			if (colliderState.colliderData.type == ColliderType.None)
			{
				return null;
			}
			
			var colliderData = colliderState.colliderData;
			if (parent == null)
			{
				var objectParent = new GameObject($"[{colliderData.type} Collider]");
				objectParent.transform.SetParent(transform);
				parent = objectParent;
			}
			
			GGColliderBase newCollider = null;
			disableColliderUpdates = true;
			switch (colliderData.type)
			{
				case ColliderType.Box:
					var boxCollider = parent.AddComponent<GGBoxCollider>();
					boxCollider.enabled = true;
					boxCollider.isTrigger = isTrigger;
					newCollider = boxCollider;
					break;
				case ColliderType.Circle:
					var circleCollider = parent.AddComponent<GGCircleCollider>();
					circleCollider.isTrigger = isTrigger;
					newCollider = circleCollider;
					break;
				case ColliderType.Capsule:
					var capsuleCollider = parent.AddComponent<GGCapsuleCollider>();
					capsuleCollider.isTrigger = isTrigger;
					newCollider = capsuleCollider;
					break;
			}
			disableColliderUpdates = false;

			if (newCollider != null)
			{
				newCollider.SetColliderData(colliderData, isTrigger);
				newCollider.SetColliderId(colliderState.colliderId);
			}

			return newCollider;
		}

		/// <summary>
		/// Draws the physics bounds in presentation space, gray when asleep. The centre goes
		/// through MultiplyPoint3x4, so the matrix translation applies; the size goes through
		/// MultiplyVector, which ignores translation.
		/// </summary>
		private void OnDrawGizmosSelected()
		{
			if (Application.isPlaying && associatedWithPhysics)
			{
				var state = world.GetState(entity);
				if (state.isAsleep)
				{
					Gizmos.color = Color.gray;
				}
				else
				{
					Gizmos.color = Color.white;
				}

				var boundsCenter = (Vector2)state.bounds.center;
				var presCenter = world.presentationMatrix.MultiplyPoint3x4(boundsCenter);
				var boundsSize = (Vector2)state.bounds.size;
				var presSize = world.presentationMatrix.MultiplyVector(boundsSize);
				Gizmos.DrawWireCube(presCenter, presSize);
			}
		}
	}
}
