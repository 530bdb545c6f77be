// Tests of the world and its bodies.
// Expected values come from the engine's rules as written (UpdateUtil, CollisionTileMap, PhysicsUpdateSystem).
using System;
using AldeTec;
using AldeTec.Collision;
using GGUtil.Math;
using GGUtil.Misc;
using Unity.Collections;
using Unity.Mathematics;
using Xunit;
using Phys = AldeTec.GGPhysics;

namespace GGPhysics.Tests
{
    // GGPhysics holds one static world: tests that set it share this collection.
    [Collection("GGPhysics static world")]
    public class WorldTests
    {
        const float Dt = 1f / 50; // PhysicsSettings.DEFAULT.framesPerSecond

        static PhysicsWorld World(PhysicsSettings? settings = null) =>
            new PhysicsWorld("world", settings ?? PhysicsSettings.DEFAULT);

        /// <summary>
        /// The same diameter on both axes, no rotation, on the given layer.
        /// </summary>
        static ColliderData Circle(float diameter, byte layer = 0) =>
            new ColliderData(ColliderType.Circle, layer, new float2(diameter, diameter), spinor.identity);

        static ColliderData Box(float w, float h, byte layer = 0) =>
            new ColliderData(ColliderType.Box, layer, new float2(w, h), spinor.identity);

        /// <summary>
        /// A kinematic circle of diameter 1, mass 1, no drag or friction; not sleepable unless
        /// asked.
        /// </summary>
        static PhysicsEntity Body(PhysicsWorld w, float x, float y, bool sleepable = false, byte layer = 0) =>
            w.CreateKinematicEntity(new float2(x, y), 1f, 0f, 0f, Circle(1f, layer), default, sleepable);

        static void Step(PhysicsWorld w, int steps)
        {
            for (var i = 0; i < steps; i++) w.Update();
        }

        /// <summary>
        /// Compares each axis within an absolute eps and prints both values on failure.
        /// </summary>
        static void Near(float2 expected, float2 actual, float eps = 1e-5f) =>
            Assert.True(MathF.Abs(expected.x - actual.x) <= eps && MathF.Abs(expected.y - actual.y) <= eps,
                $"expected {expected}, got {actual}");

        // ---- world from settings, fixed step from framesPerSecond ----

        [Fact]
        public void World_FromSettings_StepsOneFrameOfFramesPerSecond()
        {
            var settings = PhysicsSettings.DEFAULT;
            settings.framesPerSecond = 25;
            using var world = World(settings);
            // Makes the static GGPhysics calls below act on this world.
            Phys.SetWorld(world);

            var e = Phys.CreateKinematicEntity(new float2(1f, 2f), 1f, 0f, 0f, Circle(1f), default, false);
            Phys.SetVelocity(e, new float2(2f, -1f));
            world.Update();

            Assert.Equal(1f / 25, world.fixedDeltaTime);
            // At 25 frames per second one step is 0.04 s, so velocity (2, -1) moves (1, 2) to
            // (1.08, 1.96).
            Near(new float2(1f + 2f / 25, 2f - 1f / 25), world.GetPosition(e));
        }

        // ---- stepping (UpdateUtil.UpdateForce, then position += velocity * dt) ----

        [Theory]
        [InlineData(4f, 1.5f, 0f, -1f, 2f, 50f, -25f)] // force and drag, no speed limit
        [InlineData(1f, 0f, 3f, 30f, 40f, 0f, 0f)]      // over globalMaxSpeed: clamped to it
        public void Step_ForceDragAndMaxSpeed_ChangeVelocityByTheRule(float mass, float drag, float maxSpeed,
            float vx, float vy, float fx, float fy)
        {
            // Row one: v = ((-1, 2) + (50, -25) * 0.25 * 0.02) / 1.03 = (-0.75, 1.875) / 1.03,
            // about (-0.728, 1.820), and maxSpeed 0 sets no limit. Row two: (30, 40) has length
            // 50, over the limit 3, so it becomes (0.6, 0.8) * 3 = (1.8, 2.4).
            var settings = PhysicsSettings.DEFAULT;
            settings.globalMaxSpeed = maxSpeed;
            using var world = World(settings);
            var e = world.CreateKinematicEntity(float2.zero, mass, drag, 0f, Circle(1f), default, false);

            world.SetVelocity(e, new float2(vx, vy));
            world.AddForce(e, new float2(fx, fy));
            world.Update();

            // Force times inverse mass times dt is added first, then the sum is divided by 1 + dt
            // * drag.
            var v = (new float2(vx, vy) + new float2(fx, fy) * (1f / mass * Dt)) * (1f / (1f + Dt * drag));
            if (maxSpeed > 0 && math.lengthsq(v) > maxSpeed * maxSpeed) v = math.normalize(v) * maxSpeed;
            Near(v, world.GetVelocity(e));
            // The body starts at the origin and moves by the new velocity, not the old one.
            Near(v * Dt, world.GetPosition(e));

            // the force was used up: the next step only drags
            world.Update();
            // Row one is divided by 1.03 again; row two has no drag and keeps (1.8, 2.4).
            Near(v * (1f / (1f + Dt * drag)), world.GetVelocity(e));
        }

        // ---- tile data and coordinate helpers ----

        [Fact]
        public void TileMap_HoldsTilesPerLayer_AndMapsCoordinatesByTileSizeAndRotation()
        {
            var settings = PhysicsSettings.DEFAULT; // tile map rotated by -45 degrees
            settings.tileMapCellSize = 2f;
            using var world = World(settings);
            Phys.SetWorld(world);
            var cell = new int2(3, -2);

            // Layers of a cell are set independently: clearing layer 4 leaves layer 5 set, and the
            // neighbouring cell holds neither.
            Phys.SetTileCollision(cell, 4, true);
            Phys.SetTileCollision(cell, 5, true);
            Phys.SetTileCollision(cell, 4, false);
            Assert.False(Phys.GetTileCollision(cell, 4));
            Assert.True(Phys.GetTileCollision(cell, 5));
            Assert.False(Phys.GetTileCollision(new int2(3, -1), 5));

            // local units are tiles; world = local rotated by -45 degrees and scaled by the tile size
            var h = MathF.Sqrt(0.5f);
            // h, the square root of 0.5, is cos 45 degrees. Cell (3, -2) has its centre at (3.5,
            // -1.5) in local tile units.
            Near(new float2(3.5f, -1.5f), world.CellToLocal(cell));
            // Each coordinate is floored, so -0.01 falls into cell -1 and 0.99 into cell 0.
            Assert.Equal(new int2(-1, 0), Phys.LocalToCell(new float2(-0.01f, 0.99f)));
            // Local (1, 0) is scaled by the cell size 2 and turned by -45 degrees.
            Near(new float2(2f * h, -2f * h), Phys.LocalToWorld(new float2(1f, 0f)));
            // World (2h, 2h) lies at 45 degrees with length 2; turning it back by 45 and dividing
            // by 2 gives (0, 1).
            Near(new float2(0f, 1f), Phys.WorldToLocal(new float2(2f * h, 2f * h)));
            // Turning (3.5, -1.5) by -45 degrees gives h * (3.5 + -1.5, -3.5 + -1.5) = h * (2,
            // -5), then times the cell size 2.
            Near(new float2(2f * h * (3.5f - 1.5f), 2f * h * (-3.5f - 1.5f)), Phys.CellToWorld(cell));
            Assert.Equal(cell, Phys.WorldToCell(Phys.CellToWorld(cell)));

            // A 2 by 2 box centred at (2, 0): its corners (1, -1), (3, -1), (1, 1), (3, 1) map to
            // local (h, 0), (2h, h), (0, h), (h, 2h), and the result is the box around all four.
            var local = Phys.WorldToLocal(new bounds(new float2(2f, 0f), new float2(2f, 2f)));
            Near(new float2(0f, 0f), local.min);
            Near(new float2(2f * h, 2f * h), local.max);

            // the map's rotations turn the way its helpers do
            var map = world.GetTileMap();
            // localToWorldRot only turns: it matches LocalToWorld with the cell-size factor 2
            // divided out, and worldToLocalRot matches WorldToLocal of a point twice as far.
            Near(Phys.LocalToWorld(new float2(1f, 0f)) / 2f, map.localToWorldRot * new float2(1f, 0f));
            Near(Phys.WorldToLocal(new float2(2f, 0f)), map.worldToLocalRot * new float2(1f, 0f));
        }

        // ---- layer rules, between two bodies and between a body and a tile ----

        // A circle on layer 1 overlaps, by 0.2, a box on layer 2 or a tile on layer 3 of the same place:
        // where collision is allowed it is pushed out, where a rule stops it, it stays.
        [Theory]
        [InlineData("none", false)]
        [InlineData("pair", false)]
        [InlineData("mask", false)]
        [InlineData("mask re-allows", false)]
        [InlineData("none", true)]
        [InlineData("pair", true)]
        [InlineData("mask", true)]
        public void LayerRule_StopsCollision_WithBodiesAndTiles(string rule, bool tile)
        {
            var settings = PhysicsSettings.DEFAULT;
            settings.tileMapRotationDegrees = 0f;
            using var world = World(settings);
            var other = tile ? 3 : 2;
            // Otherwise a 1 by 1 box centred at (1.5, 0.5) spans x 1 to 2; the mover's right edge
            // at 0.8 + 0.5 = 1.3 reaches into it.
            if (tile) world.SetTileCollision(new int2(1, 0), other, true);
            else world.CreateStaticEntity(new float2(1.5f, 0.5f), 0f, Box(1f, 1f, (byte)other), default);
            var mover = Body(world, 0.8f, 0.5f, layer: 1);

            // the rules are given from the other layer's side: the matrix is symmetric
            if (rule == "pair") world.SetLayerCollision(other, 1, false);
            // Every layer bit is set except bit 1.
            if (rule == "mask") world.SetLayerCollisionMask(other, ~(1 << 1));
            if (rule == "mask re-allows")
            {
                // Layer 1's mask is cleared first, then other's mask sets bit 1 again; as the pair
                // is one symmetric entry, the later call decides and collision is back on.
                world.SetLayerCollisionMask(1, 0);
                world.SetLayerCollisionMask(other, 1 << 1);
            }
            world.Update();

            var x = world.GetPosition(mover).x;
            // Pushed out means x dropped by more than 1e-3; blocked means x is still 0.8 to six
            // decimals.
            if (rule == "none" || rule == "mask re-allows") Assert.True(x < 0.8f - 1e-3f, $"not pushed out: x = {x}");
            else Assert.Equal(0.8f, x, 6);
        }

        // ---- create and destroy entities ----

        [Fact]
        public void CreateAndDestroy_ThroughGGPhysics()
        {
            using var world = World();
            Phys.SetWorld(world);

            // Mass 2 is stored as invMass 0.5; called without the last argument, the body is
            // sleepable.
            var k = Phys.CreateKinematicEntity(new float2(1f, 1f), 2f, 0.5f, 0.3f, Circle(1f), default);
            var s = Phys.CreateStaticEntity(new float2(5f, 1f), 0.7f, Box(2f, 2f), default);
            var ks = Phys.GetEntityState(k);
            Assert.True(ks.isKinematic && ks.isSleepable);
            Assert.Equal((0.5f, 0.5f, 0.3f), (ks.invMass, ks.drag, ks.friction));
            var ss = Phys.GetEntityState(s);
            Assert.False(ss.isKinematic);
            Assert.Equal((0f, 0.7f), (ss.invMass, ss.friction));
            // The 2 by 2 box around (5, 1) spans x 4 to 6 and y 0 to 2, so (5.9, 1.9) lies inside
            // it.
            Assert.Equal(s, Phys.OverlapPoint(new float2(5.9f, 1.9f)));

            Phys.DestroyEntity(s);
            // Checked after a step; the point at the box's centre then finds nothing.
            world.Update();

            Assert.False(world.IsEntityValid(s));
            Assert.True(world.IsEntityValid(k));
            Assert.Equal(PhysicsEntity.invalid, Phys.OverlapPoint(new float2(5f, 1f)));
        }

        [Theory]
        [InlineData("position", true)]
        [InlineData("position", false)]
        [InlineData("native", true)]
        [InlineData("unsafe", false)]
        public void CreateEntity_FromEachDescForm_BuildsTheDescribedBody(string form, bool kinematic)
        {
            using var world = World();
            var triggers = new ValueTypeList4<ColliderData>();
            triggers.Add(Circle(3f, 4));
            triggers.Add(Box(1f, 2f, 5));
            // A collision box on layer 3 and two triggers on layers 4 and 5, all described by one
            // desc.
            var desc = new PhysicsEntityDesc
            {
                isKinematic = kinematic, invMass = 0.25f, drag = 2f, friction = 0.5f, isSleepable = true,
                collisionData = Box(1f, 1f, 3), triggerDatas = triggers
            };

            var position = float2.zero; // the desc forms start at (0, 0)
            PhysicsEntity e;
            if (form == "position")
            {
                position = new float2(2f, 3f);
                e = world.CreateEntity(desc, position);
            }
            else if (form == "native")
            {
                // Disposed right after CreateEntity; the state read below must still hold the
                // described colliders.
                var native = new NativeCreatePhysicsEntityDesc(desc, Allocator.Temp);
                e = world.CreateEntity(native);
                native.Dispose();
            }
            else
            {
                var unsafeDesc = new UnsafeNativeCreatePhysicsEntityDesc(desc, Allocator.Temp);
                e = world.CreateEntity(unsafeDesc);
                unsafeDesc.Dispose();
            }

            var st = world.GetState(e);
            Assert.Equal(kinematic, st.isKinematic);
            Assert.Equal(kinematic, st.isSleepable);
            // A static body ends with invMass and drag 0 and not sleepable whatever the desc says;
            // friction is kept either way.
            Assert.Equal((kinematic ? 0.25f : 0f, kinematic ? 2f : 0f, 0.5f), (st.invMass, st.drag, st.friction));
            Near(position, st.position);
            // Ids follow add order: the collision collider is 1 and the triggers 2 and 3.
            Assert.Equal((1u, ColliderType.Box, (byte)3),
                (st.colliderState.colliderId, st.colliderState.colliderData.type, st.colliderState.colliderData.layer));
            Assert.Equal(2, st.triggersState.Count);
            Assert.Equal((2u, ColliderType.Circle), (st.triggersState[0].colliderId, st.triggersState[0].colliderData.type));
            Assert.Equal((3u, ColliderType.Box), (st.triggersState[1].colliderId, st.triggersState[1].colliderData.type));
            var debug = world.GetDebugWorldState();
            // A new kinematic body counts as awake, a static one as static.
            Assert.Equal((kinematic ? 1 : 0, kinematic ? 0 : 1), (debug.awakeEntities, debug.staticEntities));

            // a kinematic body steps, a static one ignores the velocity
            world.SetVelocity(e, new float2(1f, 0f));
            world.Update();
            // With drag 2 the velocity 1 becomes 1 / 1.04, about 0.9615, moving the body about
            // 0.0192 in one step.
            Near(position + new float2(kinematic ? Dt / (1f + Dt * 2f) : 0f, 0f), world.GetPosition(e));
        }

        // ---- colliders and triggers at run time ----

        [Fact]
        public void CollidersAndTriggers_ChangedAtRunTime_AreWhereTheyAreSaidToBe()
        {
            using var world = World();
            // ColliderData.none: the body starts with no collision collider.
            var e = world.CreateKinematicEntity(float2.zero, 1f, 0f, 0f, ColliderData.none, default, false);
            var caster = world.rayCaster;

            Assert.False(world.TryGetCollisionCollider(e, out _));
            Assert.Equal(PhysicsWorld.COLLIDER_ID, world.AddCollisionCollider(e, Circle(1f)));
            // 0.4 lies inside the circle's radius 0.5.
            Assert.Equal(e, caster.OverlapPoint(new float2(0.4f, 0f)));
            world.UpdateCollisionCollider(e, PhysicsWorld.COLLIDER_ID, Box(4f, 4f));
            Assert.True(world.TryGetCollisionCollider(e, out var collider));
            Assert.Equal((ColliderType.Box, new float2(4f, 4f)), (collider.type, collider.size));
            // The 4 by 4 box reaches 2 from the centre on each axis.
            Assert.Equal(e, caster.OverlapPoint(new float2(1.9f, 1.9f)));
            world.RemoveCollisionCollider(e, PhysicsWorld.COLLIDER_ID);
            Assert.False(world.TryGetCollisionCollider(e, out _));
            Assert.Equal(PhysicsEntity.invalid, caster.OverlapPoint(new float2(0f, 0f)));

            var first = world.AddTrigger(e, Circle(2f, 4));
            var second = world.AddTrigger(e, Box(2f, 2f, 5));
            world.RemoveTrigger(e, first);
            var third = world.AddTrigger(e, Circle(1f, 6));
            world.UpdateTrigger(e, second, Box(8f, 8f, 5));

            Assert.Equal((2u, 3u, 2u), (first, second, third)); // the freed id is used again
            // Triggers are listed as second, then third: the reused id 2 comes after id 3.
            var datas = world.GetTriggers(e, out var ids);
            Assert.Equal(2, datas.Count);
            Assert.Equal((3u, new float2(8f, 8f)), (ids[0], datas[0].size));
            Assert.Equal((2u, ColliderType.Circle), (ids[1], datas[1].type));
            // With no collision collider left, this hit comes from the 8 by 8 trigger, which
            // reaches 4 from the centre.
            Assert.Equal(e, caster.OverlapPoint(new float2(3.9f, 3.9f)));
        }

        [Fact]
        public void Triggers_BadId_Raises()
        {
            using var world = World();
            var e = Body(world, 0f, 0f);
            world.AddTrigger(e, Circle(2f, 4));

            // COLLIDER_ID names the collision collider, not a trigger, and id 9 was never given
            // out.
            Assert.Throws<InvalidTriggerIdException>(() => world.UpdateTrigger(e, PhysicsWorld.COLLIDER_ID, Circle(1f, 4)));
            Assert.Throws<InvalidTriggerIdException>(() => world.RemoveTrigger(e, 9u));
        }

        // ---- body state changes and queries ----

        [Fact]
        public void BodyState_SettersChangeHowTheBodySteps()
        {
            using var world = World();
            var e = Body(world, 0f, 0f);

            world.SetVelocity(e, new float2(5f, 0f));
            world.SetStatic(e);                       // drops the velocity
            world.SetVelocity(e, new float2(5f, 0f)); // ignored: static
            world.Update();
            Assert.False(world.IsKinematic(e));
            Near(float2.zero, world.GetPosition(e));
            Near(float2.zero, world.GetVelocity(e));

            world.SetKinematic(e, 4f, 0f);
            world.SetMass(e, 2f);
            world.SetDrag(e, 1f);
            world.SetFriction(e, 0.25f);
            world.SetPosition(e, new float2(10f, 0f));
            world.AddForce(e, new float2(50f, 0f));
            world.Update();

            // Force 50 times invMass 0.5 times 0.02 is 0.5, divided by 1.02 for drag 1: about
            // 0.490.
            var vx = 50f * (0.5f * Dt) * (1f / (1f + Dt * 1f));
            Near(new float2(vx, 0f), world.GetVelocity(e));
            Near(new float2(10f + vx * Dt, 0f), world.GetPosition(e));
            var st = world.GetState(e);
            Assert.True(st.isKinematic);
            Assert.Equal((0.5f, 1f, 0.25f), (st.invMass, st.drag, st.friction));
            // The setters left the collision circle as it was: diameter 1.
            Assert.Equal(1f, world.GetColliderXSize(e));
            // SetPosition moves the body in the ray caster's data too: found at (10, 0), gone from
            // the origin.
            Assert.Equal(e, world.rayCaster.OverlapPoint(new float2(10f, 0f))); // moved in the grid too
            Assert.Equal(PhysicsEntity.invalid, world.rayCaster.OverlapPoint(new float2(0f, 0f)));
        }

        [Fact]
        public void SetIsSimulating_FreezesABody_AndResumesIt()
        {
            using var world = World();
            var e = Body(world, 0f, 0f, sleepable: true);
            // Ten steps at rest, 0.2 s, put it to sleep.
            Step(world, 10);
            Assert.True(world.GetState(e).isAsleep);

            world.SetIsSimulating(e, false);
            world.SetIsSimulating(e, true); // simulating again wakes it
            Assert.False(world.GetState(e).isAsleep);

            world.SetIsSimulating(e, false);
            // Velocity is set while not simulating, and the step leaves the body where it was.
            world.SetVelocity(e, new float2(1f, 0f));
            world.Update();
            Assert.False(world.GetState(e).isSimulating);
            Near(float2.zero, world.GetPosition(e));

            world.SetIsSimulating(e, true);
            world.Update();
            Assert.True(world.GetState(e).isSimulating);
            // The velocity set while frozen is still there and moves it 1 * Dt.
            Near(new float2(Dt, 0f), world.GetPosition(e));
        }

        // ---- sleeping and waking ----

        [Theory]
        [InlineData("force")]
        [InlineData("velocity")]
        [InlineData("position")]
        [InlineData("not sleepable")]
        [InlineData("hit")]
        public void RestingBody_FallsAsleep_AndWakes(string waker)
        {
            using var world = World();
            var e = Body(world, 0f, 0f, sleepable: true);
            Step(world, 4); // 0.08 s at rest: less than the 0.1 s it takes
            Assert.False(world.GetState(e).isAsleep);
            Step(world, 6);
            Assert.True(world.GetState(e).isAsleep);

            if (waker == "force") world.AddForce(e, new float2(1f, 0f));
            if (waker == "velocity") world.SetVelocity(e, new float2(1f, 0f));
            if (waker == "position") world.SetPosition(e, new float2(0f, 1f));
            if (waker == "not sleepable") world.SetSleepable(e, false);
            if (waker == "hit")
            {
                // A non-sleepable circle 0.8 away, closer than the two radii sum of 1, overlaps
                // the sleeper, and the step wakes it.
                Body(world, 0.8f, 0f);
                world.Update();
            }

            // Counted over the whole world, since the hit case adds a second body.
            Assert.Equal(0, world.GetDebugWorldState().asleepEntities);
        }

        // ---- debug counts ----

        [Fact]
        public void DebugWorldState_CountsAwakeAsleepAndStaticBodies()
        {
            using var world = World();
            world.CreateStaticEntity(float2.zero, 0f, Box(1f, 1f), default);
            // Spaced 3 apart, so no two diameter-1 circles touch.
            for (var i = 0; i < 2; i++) Body(world, 10f + 3f * i, 0f);                  // never sleep
            for (var i = 0; i < 3; i++) Body(world, 20f + 3f * i, 0f, sleepable: true); // fall asleep at rest
            world.SetIsSimulating(Body(world, 40f, 0f), false);                          // counted nowhere
            Step(world, 10);

            var d = world.GetDebugWorldState();
            Assert.Equal((2, 3, 1), (d.awakeEntities, d.asleepEntities, d.staticEntities));
        }

        // ---- clear and dispose ----

        [Fact]
        public void Clear_LeavesAnEmptyWorldThatStillSteps_AndDisposeEndsIt()
        {
            // Not in a using block: Dispose runs in finally and isValid is checked after it.
            var world = World();
            try
            {
                var k = Body(world, 0f, 0f);
                var s = world.CreateStaticEntity(new float2(3f, 0f), 0f, Box(1f, 1f), default);
                world.SetTileCollision(new int2(5, 5), 0, true);
                world.Update();

                world.Clear();

                Assert.False(world.IsEntityValid(k) || world.IsEntityValid(s));
                var d = world.GetDebugWorldState();
                Assert.Equal((0, 0, 0), (d.awakeEntities, d.asleepEntities, d.staticEntities));
                Assert.False(world.GetTileCollision(new int2(5, 5), 0));
                Assert.Equal(PhysicsEntity.invalid, world.rayCaster.OverlapPoint(new float2(3f, 0f)));

                // A body made after Clear steps as in a new world: velocity 1 moves it by Dt.
                var e = Body(world, 0f, 0f);
                world.SetVelocity(e, new float2(1f, 0f));
                world.Update();
                Near(new float2(Dt, 0f), world.GetPosition(e));
            }
            finally
            {
                world.Dispose();
            }

            Assert.False(world.isValid);
        }
    }
}
