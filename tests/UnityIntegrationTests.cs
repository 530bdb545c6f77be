/*
 * Builds a small Unity scene of three bodies with colliders, adds the physics manager last so that
 * its Awake registers them with the static GGPhysics world, then checks that Unity messages reach
 * that world. Each test sends FixedUpdate, OnValidate or OnDestroy by name and reads back entity
 * state through GGPhysics.GetEntityState, or the transforms. Dispose sends OnDestroy unless a test
 * already did, then destroys every GameObject, so the next test's constructor starts from an empty
 * scene and a new world.
 */
using System;
using AldeTec;
using AldeTec.Collision;
using AldeTec.Unity;
using GGUtil.Math;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace GGPhysics.Tests
{
    // The MonoBehaviours driven as Unity drives them (Awake once, in AddComponent; SendMessage for FixedUpdate,
    // OnValidate, OnDestroy).
    // GGPhysics holds one static world, and the stand-in one static scene: tests using either share this collection.
    [Collection("GGPhysics static world")]
    public class UnityIntegrationTests : IDisposable
    {
        private readonly GGPhysicsManager _manager;
        /// <summary>
        /// The world as the manager's Awake set it, kept so the OnDestroy test can show it is
        /// invalidated.
        /// </summary>
        private readonly PhysicsWorld _world;
        private readonly GGRigidBody _ground, _ball, _crate;
        private readonly GGCircleCollider _ballCircle, _sensor;
        private readonly GGBoxCollider _crateBox;
        /// <summary>
        /// Set by the test that sends OnDestroy itself, so Dispose does not send it a second time.
        /// </summary>
        private bool _destroyed;

        // A static ground, a ball with a circle and a trigger circle on a child, a crate with a box beside it; the
        // manager last, so that its Awake finds the bodies.
        public UnityIntegrationTests()
        {
            // Not kinematic, so static; the 20 by 1 box centred at y -0.5 has its top at y 0.
            _ground = Body("Ground", 0f, -0.5f, false);
            _ground.gameObject.AddComponent<GGBoxCollider>().size = new Vector2(20f, 1f);
            // The ball's circle has size 1 (asserted below), so at y 0.5 it rests on the ground's
            // top.
            _ball = Body("Ball", -3f, 0.5f, true);
            _ballCircle = _ball.gameObject.AddComponent<GGCircleCollider>();
            var sensorObject = new GameObject("Sensor");
            // Parented to the ball, so its collider joins the ball's body, and as a trigger since
            // isTrigger is set before the manager's Awake.
            sensorObject.transform.SetParent(_ball.transform);
            _sensor = sensorObject.AddComponent<GGCircleCollider>();
            _sensor.radius = 1.5f;
            _sensor.isTrigger = true;
            _crate = Body("Crate", 0f, 0.5f, true);
            _crateBox = _crate.gameObject.AddComponent<GGBoxCollider>();
            _manager = new GameObject("Physics").AddComponent<GGPhysicsManager>();
            _world = AldeTec.GGPhysics.world;
        }

        public void Dispose()
        {
            if (!_destroyed)
                _manager.SendMessage("OnDestroy");
            // Every GameObject has a Transform, so this destroys all of them, children included.
            foreach (var transform in UnityEngine.Object.FindObjectsOfType<Transform>())
                UnityEngine.Object.DestroyImmediate(transform.gameObject);
        }

        private static GGRigidBody Body(string name, float x, float y, bool isKinematic)
        {
            var go = new GameObject(name);
            go.transform.position = new Vector2(x, y);
            var body = go.AddComponent<GGRigidBody>();
            body.isKinematic = isKinematic;
            return body;
        }

        /// <summary>
        /// Reads through the static world, so it works only while one is set.
        /// </summary>
        private static PhysicsState State(GGRigidBody body) => AldeTec.GGPhysics.GetEntityState(body.entity);

        private static float2 Position(GGRigidBody body) => new float2(body.transform.position.x, body.transform.position.y);

        [Fact]
        public void SceneBodiesBecomeEntitiesWithTheCollidersAndTriggersOfTheirComponents()
        {
            Assert.All(new[] { _ground, _ball, _crate }, b =>
                Assert.True(b.associatedWithPhysics && b.world == AldeTec.GGPhysics.world && b.world.IsEntityValid(b.entity)));

            var ground = State(_ground);
            Assert.False(ground.isKinematic);
            Assert.Equal(new ColliderData(ColliderType.Box, 0, new float2(20f, 1f), spinor.identity), ground.colliderState.colliderData);
            Assert.Equal(new float2(0f, -0.5f), ground.position);

            var ball = State(_ball);
            Assert.True(ball.isKinematic);
            Assert.Equal(new float2(-3f, 0.5f), ball.position);
            Assert.Equal(ColliderType.Circle, ball.colliderState.colliderData.type);
            Assert.Equal(1f, ball.colliderState.colliderData.size.x);
            Assert.Equal(1, ball.triggersState.Count);
            Assert.Equal(ColliderType.Circle, ball.triggersState[0].colliderData.type);
            // Radius 1.5 becomes size 3: circle sizes hold the diameter.
            Assert.Equal(3f, ball.triggersState[0].colliderData.size.x);
            // The components know which physics collider they are.
            Assert.Equal(ball.colliderState.colliderId, _ballCircle.colliderId);
            Assert.Equal(ball.triggersState[0].colliderId, _sensor.colliderId);

            Assert.Equal(ColliderType.Box, State(_crate).colliderState.colliderData.type);
            Assert.Equal(0, State(_crate).triggersState.Count);
        }

        [Fact]
        public void AfterFixedUpdatesTransformsFollowTheSimulation()
        {
            // The ball is sent right at 10 towards the crate, 3 to its right at the same height.
            AldeTec.GGPhysics.SetVelocity(_ball.entity, new float2(10f, 0f));
            for (int i = 0; i < 50; i++)
                _manager.SendMessage("FixedUpdate");

            foreach (var body in new[] { _ground, _ball, _crate })
                Assert.Equal(State(body).position, Position(body));
            Assert.Equal(new float2(0f, -0.5f), Position(_ground));
            Assert.True(Position(_ball).x > -3f, "the ball moves");
            Assert.True(Position(_crate).x > 0f, "the ball pushes the crate");

            // transforms are in presentation space, as Awake read them
            _world.presentationMatrix = new Matrix4x4 { m00 = 2f, m11 = 2f, m22 = 1f, m33 = 1f, m03 = 5f };
            _manager.SendMessage("FixedUpdate");
            // Scale 2 on x and y plus 5 on x: the ground at (0, -0.5) shows at (2 * 0 + 5, 2 *
            // -0.5) = (5, -1).
            Assert.Equal(new float2(5f, -1f), Position(_ground));
        }

        [Fact]
        public void ColliderSizeEditsReachThePhysicsCollidersAndTriggers()
        {
            // _sensor was added, then made a trigger, then associated: its first edit is a size edit, not a switch.
            _crateBox.size = new Vector2(2f, 0.5f);
            _crateBox.SendMessage("OnValidate");
            _sensor.radius = 2f;
            // Radius 2 must reach the trigger as size 4, while the ball's collision circle keeps
            // size 1.
            _sensor.SendMessage("OnValidate");

            Assert.Equal(new float2(2f, 0.5f), State(_crate).colliderState.colliderData.size);
            Assert.Equal(4f, State(_ball).triggersState[0].colliderData.size.x);
            Assert.Equal(1f, State(_ball).colliderState.colliderData.size.x);
        }

        [Fact]
        public void IsTriggerEditsMoveAColliderBetweenCollisionAndTrigger()
        {
            _crateBox.isTrigger = true;
            // Becoming a trigger empties the collision slot (type None) and adds one trigger; the
            // component takes the id of the slot that now holds it.
            _crateBox.SendMessage("OnValidate");
            var crate = State(_crate);
            Assert.Equal(ColliderType.None, crate.colliderState.colliderData.type);
            Assert.Equal(1, crate.triggersState.Count);
            Assert.Equal(ColliderType.Box, crate.triggersState[0].colliderData.type);
            Assert.Equal(crate.triggersState[0].colliderId, _crateBox.colliderId);

            _crateBox.isTrigger = false;
            // Switching back reverses it: the trigger list is empty again and the component holds
            // the collision id.
            _crateBox.SendMessage("OnValidate");
            crate = State(_crate);
            Assert.Equal(ColliderType.Box, crate.colliderState.colliderData.type);
            Assert.Equal(0, crate.triggersState.Count);
            Assert.Equal(crate.colliderState.colliderId, _crateBox.colliderId);
        }

        [Fact]
        public void RigidBodyEditsReachThePhysicsBody()
        {
            _crate.drag = 3f;
            _crate.friction = 0.25f;
            _crate.invMass = 0.5f;
            _crate.SendMessage("OnValidate");
            var crate = State(_crate);
            Assert.Equal((3f, 0.25f, 0.5f), (crate.drag, crate.friction, crate.invMass));

            _crate.isKinematic = false;
            // Made static: invMass reads 0 whatever the component holds.
            _crate.SendMessage("OnValidate");
            crate = State(_crate);
            Assert.False(crate.isKinematic);
            Assert.Equal(0f, crate.invMass);

            _crate.isKinematic = true;
            // Kinematic again: drag 3 and invMass 0.5 come back from the component's unchanged
            // fields.
            _crate.SendMessage("OnValidate");
            crate = State(_crate);
            Assert.True(crate.isKinematic);
            Assert.Equal((3f, 0.5f), (crate.drag, crate.invMass));
        }

        [Fact]
        public void OnDestroyDisposesTheWorld()
        {
            var world = AldeTec.GGPhysics.world;
            _manager.SendMessage("OnDestroy");
            _destroyed = true;

            Assert.Null(AldeTec.GGPhysics.world);
            Assert.False(world.isValid);
            Assert.False(_world.isValid); // the one its Awake made as it was added, too
            // Every component is detached: bodies lose their association and colliders go back to
            // id 0.
            Assert.False(_ball.associatedWithPhysics);
            Assert.Equal(0u, _ballCircle.colliderId);
            Assert.Equal(0u, _sensor.colliderId);
        }
    }
}
