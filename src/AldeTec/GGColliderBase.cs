/*
 * Shared base for collider components under a GGRigidBody, keeping physics in step with inspector
 * edits while the game runs. Awake finds the nearest GGRigidBody among the parents and records
 * whether the collider currently counts for collision. On each OnValidate, a switch between
 * trigger and collision moves the collider from one list on the body to the other. Any other edit
 * asks the body to refresh the collider's physics data. A nonzero colliderId, set through
 * SetColliderId, marks the collider as registered with physics.
 */
using AldeTec.Collision;
using GGUtil;
using UnityEngine;

namespace AldeTec.Unity
{
    public abstract class GGColliderBase : MonoBehaviour, IUnityTransformChangedHandler
    {
        private bool _isApplicationQuitting;
        
        /// <summary>
        /// Last known forCollision value. UpdatePhysicsFromCollider compares against it to detect a
        /// switch, and SetColliderId resets it.
        /// </summary>
        private bool _previousForCollision;

        public abstract bool forCollision { get; }

        public GGRigidBody ggRigidBody { get; private set; }
        public uint colliderId { get; protected set; }
        public bool sameParentAsRigidBody { get; private set; }

        public abstract ColliderData GetColliderData();
        internal abstract void SetColliderData(ColliderData colliderData, bool isTrigger);

        private void Awake()
        {
            ggRigidBody = GetComponentInParent<GGRigidBody>();
            _previousForCollision = forCollision;
        }

        private void OnValidate()
        {
            UpdatePhysicsFromCollider();
        }

        private void UpdatePhysicsFromCollider()
        {
            // Returns early in edit mode, before Awake has found a body, while the body ignores
            // collider updates, or while the body is not attached to physics.
            if (ggRigidBody == null || ggRigidBody.disableColliderUpdates || !ggRigidBody.associatedWithPhysics || !Application.isPlaying)
            {
                return;
            }
            
            if (forCollision != _previousForCollision)
            {
                if (_previousForCollision)
                {
                    // The collider is removed only when it already has an id, but it is added to
                    // the other set either way.
                    if (IsAssociatedWithPhysics())
                    {
                        ggRigidBody.RemoveCollisionCollider(this);
                    }

                    ggRigidBody.AddTriggerCollider(this);
                }
                else
                {
                    if (IsAssociatedWithPhysics())
                    {
                        ggRigidBody.RemoveTriggerCollider(this);
                    }

                    ggRigidBody.AddCollisionCollider(this);
                }
                
                _previousForCollision = forCollision;
                return;
            }

            if (IsAssociatedWithPhysics())
            {
                ggRigidBody.UpdatePhysicsColliderFromBehaviour(this);
            }
        }

        internal void SetColliderId(uint colliderId)
        {
            this.colliderId = colliderId;
            _previousForCollision = forCollision;
        }

        /// <summary>
        /// Zero means no id has been assigned, so the collider is not yet in any physics list.
        /// </summary>
        internal bool IsAssociatedWithPhysics()
        {
            return colliderId != 0;
        }
        
        public void OnUnityTransformChanged()
        {
        }
    }
}
