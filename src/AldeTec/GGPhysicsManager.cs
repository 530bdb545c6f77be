/*
 * Creates the physics world on Awake, registers it globally through GGPhysics, and attaches every
 * GGRigidBody found in the scene. Each body's transform position is converted into physics space
 * with the inverse of the world's presentation matrix. Each FixedUpdate steps the world, waits for
 * its jobs, and writes every tracked body's physics position back through the presentation matrix.
 * OnDestroy detaches the bodies before disposing the world and clearing the global reference.
 */
using System.Collections.Generic;
using System.Linq;
using AldeTec.Unity;
using GGUtil;
using UnityEngine;

namespace AldeTec
{
    public class GGPhysicsManager : MonoBehaviour
    {
        public PhysicsSettings settings = PhysicsSettings.DEFAULT;
        private List<GGRigidBody> _rigidBodies = new List<GGRigidBody>();

        private PhysicsWorld _world;
        
        private void Awake()
        {
            _world = new PhysicsWorld("Example Physics", settings);
            GGPhysics.SetWorld(_world);
            
            _rigidBodies = FindObjectsOfType<GGRigidBody>().ToList();
            foreach (var rigidBody in _rigidBodies)
            {
                Vector2 position = _world.presentationMatrix.inverse.MultiplyPoint3x4(rigidBody.transform.position);
                var entity = rigidBody.CreatePhysicsEntity(_world, position);
                rigidBody.AssociateWithPhysics(_world, entity);
            }
        }

        private void FixedUpdate()
        {
            _world.Update();
            // All jobs must finish before GetEntityState reads the positions below.
            _world.CompleteAllJobs();
            
            // Update transforms
            for (int i = 0; i < _rigidBodies.Count; i++)
            {
                var state = GGPhysics.GetEntityState(_rigidBodies[i].entity);
                // Only position is copied back; the transform's rotation is not touched here.
                _rigidBodies[i].transform.position = _world.presentationMatrix.MultiplyPoint3x4(state.position.AsVector2());
            }
        }

        private void OnDestroy()
        {
            foreach (var rb in _rigidBodies)
            {
                rb.UnassociateWithPhysics();
            }
            _world.Dispose();
            _world = null;
            GGPhysics.SetWorld(null);
        }

        private void OnGGRigidBodyDynamicallyCreated(GGRigidBody rigidBody)
        {
            _rigidBodies.Add(rigidBody);
        }
        
        private void OnGGRigidBodyDynamicallyRemoved(GGRigidBody rigidBody)
        {
            _rigidBodies.Remove(rigidBody);
        }
    }
}
