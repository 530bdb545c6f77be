// Tests of the narrow phase and the queries.
// Expected values come from the geometry of the shapes and the contact conventions of ContactCreator.
using System;
using System.Collections.Generic;
using System.Linq;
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
    public class CollisionTests
    {
        static PhysicsWorld World(PhysicsSettings? settings = null) =>
            new PhysicsWorld("collision", settings ?? PhysicsSettings.DEFAULT);

        // Circles of diameter 1 and 0.5, boxes of 1 x 1, 2 x 1, 4 x 2 and 20 x 1 turned by degrees,
        // a capsule 2 long and 1 thick.
        static ColliderData Shape(string shape, float degrees = 0f, byte layer = 0) => shape switch
        {
            "circle" => new ColliderData(ColliderType.Circle, layer, new float2(1f, 1f), spinor.identity),
            "small circle" => new ColliderData(ColliderType.Circle, layer, new float2(0.5f, 0.5f), spinor.identity),
            "box" => new ColliderData(ColliderType.Box, layer, new float2(1f, 1f), spinor.FromDegrees(degrees)),
            "wide box" => new ColliderData(ColliderType.Box, layer, new float2(2f, 1f), spinor.FromDegrees(degrees)),
            "ground" => new ColliderData(ColliderType.Box, layer, new float2(4f, 2f), spinor.FromDegrees(degrees)),
            "floor" => new ColliderData(ColliderType.Box, layer, new float2(20f, 1f), spinor.FromDegrees(degrees)),
            "capsule" => new ColliderData(ColliderType.Capsule, layer, new float2(2f, 1f), spinor.identity),
            _ => throw new ArgumentException(shape)
        };

        static PhysicsEntity Mover(PhysicsWorld w, float2 position, ColliderData collider, float friction = 0f) =>
            w.CreateKinematicEntity(position, 1f, 0f, friction, collider, default, false);

        /// <summary>
        /// The tolerance is per component, not on the distance between the points.
        /// </summary>
        static void Near(float2 expected, float2 actual, float eps = 1e-4f) =>
            Assert.True(MathF.Abs(expected.x - actual.x) <= eps && MathF.Abs(expected.y - actual.y) <= eps,
                $"expected {expected}, got {actual}");

        /// <summary>
        /// Zero when a and b are parallel. Used to check that a point lies on a line through the
        /// origin, or that a move follows a normal.
        /// </summary>
        static float Cross(float2 a, float2 b) => a.x * b.y - a.y * b.x;

        /// <summary>
        /// The list is copied and then disposed, so callers must not touch it afterwards.
        /// </summary>
        static T[] Items<T>(NativeList<T> list) where T : unmanaged
        {
            var items = new T[list.Length];
            for (var i = 0; i < items.Length; i++) items[i] = list[i];
            list.Dispose();
            return items;
        }

        // ---- entity-entity collision and response, every shape pair ----

        // Two bodies side by side overlapping by 0.2 are pushed apart along x, equally, whichever comes first.
        [Theory]
        [InlineData("circle", "circle")]
        [InlineData("circle", "box")]
        [InlineData("circle", "capsule")]
        [InlineData("box", "circle")]
        [InlineData("box", "box")]
        [InlineData("box", "capsule")]
        [InlineData("capsule", "circle")]
        [InlineData("capsule", "box")]
        [InlineData("capsule", "capsule")]
        public void Job3_OverlappingBodiesOfEveryShapePair_ArePushedApart(string first, string second)
        {
            using var world = World();
            // Sets the shared static world, which is why this class is in the collection that
            // keeps such tests from running together.
            Phys.SetWorld(world);
            float HalfWidth(string s) => s == "capsule" ? 1f : 0.5f;
            // Half widths along x: 1 for the capsule 2 long, 0.5 for the others. Circle then
            // capsule: 0.5 + 1 - 0.2 = 1.3.
            var x = HalfWidth(first) + HalfWidth(second) - 0.2f;
            var a = Phys.CreateKinematicEntity(float2.zero, 1f, 0f, 0f, Shape(first), default, false);
            var b = Phys.CreateKinematicEntity(new float2(x, 0f), 1f, 0f, 0f, Shape(second), default, false);

            world.Update();

            var pa = world.GetPosition(a);
            var pb = world.GetPosition(b);
            Assert.True(pa.x < 0f && pb.x > x, $"not pushed apart: {pa} {pb}");
            // Both bodies have the same mass, so each moves the same distance out.
            Assert.Equal(-pa.x, pb.x - x, 5);
            Assert.Equal((0f, 0f), (pa.y, pb.y));
        }

        // ---- tile-map collision on the rotated tile map, tile friction ----

        // Two bodies slide along the upper face of a row of tiles of the default -45 degree map, pressed on it:
        // both stay on the face; tile friction slows the one with friction and leaves the other at its speed.
        [Fact]
        public void Job4_BodiesSlidingOnTiles_StayOnTheFace_AndTileFrictionSlowsThem()
        {
            using var world = World();
            Phys.SetWorld(world);
            var right = Phys.LocalToWorld(new float2(1f, 0f));
            var up = Phys.LocalToWorld(new float2(0f, 1f));
            var bodies = new PhysicsEntity[2];
            for (var row = 0; row < 2; row++)
            {
                Phys.SetTileCollision(new int2(0, row * 5), 0, true);
                bodies[row] = Phys.CreateKinematicEntity(Phys.LocalToWorld(new float2(0.1f, row * 5 + 1.25f)), 1f, 0f,
                    row * 0.5f, Shape("small circle"), default, false);
                Phys.SetVelocity(bodies[row], right * 3f);
            }

            for (var i = 0; i < 8; i++)
            {
                // The pressing force is added before every Update, so it acts on each of the 8
                // steps.
                foreach (var body in bodies) Phys.AddForce(body, up * -10f);
                world.Update();
            }

            Assert.Equal(1.25f, Phys.WorldToLocal(world.GetPosition(bodies[0])).y, 2);
            Assert.Equal(6.25f, Phys.WorldToLocal(world.GetPosition(bodies[1])).y, 2);
            // At 3 per step of 1/50, 8 steps carry the body from local x 0.1 to 0.58, still over
            // tile x 0.
            Assert.Equal(3f, math.dot(world.GetVelocity(bodies[0]), right), 4);
            // friction sqrt(0.5 * tileMapFriction 1) of the normal impulse 10 * dt, taken each of the 8 steps
            Assert.Equal(3f - 8 * MathF.Sqrt(0.5f) * 10f / 50f, math.dot(world.GetVelocity(bodies[1]), right), 4);
        }

        // ---- ray casts, circle casts, overlaps ----

        // A circle, a box and a capsule in a row along x: every query finds those in its way.
        [Fact]
        public void Job11_AllQueries_FindTheBodiesInTheirWay()
        {
            using var world = World();
            Phys.SetWorld(world);
            var circle = Phys.CreateStaticEntity(new float2(0f, 0f), 0f, Shape("circle"), default);
            var box = Phys.CreateStaticEntity(new float2(3f, 0f), 0f, Shape("box"), default);
            var capsule = Phys.CreateStaticEntity(new float2(6f, 0f), 0f, Shape("capsule"), default);

            var rays = Phys.RayCastAll(new float2(-5f, 0f), new float2(1f, 0f), 20f, Allocator.Temp);
            var casts = Phys.CircleCastAll(new float2(-5f, 0f), new float2(1f, 0f), 0.25f, 20f, Allocator.Temp);
            var points = Phys.OverlapPointAll(new float2(3.4f, 0.4f), Allocator.Temp);
            var circles = Phys.OverlapCircleAll(new float2(1.5f, 0f), 1.1f, Allocator.Temp);
            var boxes = Phys.OverlapBoxAll(new float2(6f, 0f), new float2(1f, 3f), 0f, Allocator.Temp);

            // RayCastAll order is not assumed, so the hits are sorted by distance. Faces met: the
            // circle at -0.5, the box at 2.5, the capsule end at 5, from x -5.
            Assert.Equal(new[] { (circle, 4.5f), (box, 7.5f), (capsule, 10f) },
                Items(rays).Select(h => (h.entity, MathF.Round(h.distance, 4))).OrderBy(h => h.Item2));
            // The cast radius of 0.25 takes 0.25 off each distance.
            Assert.Equal(new[] { (circle, 4.25f), (box, 7.25f), (capsule, 9.75f) },
                Items(casts).Select(h => (h.entity, MathF.Round(h.distance, 4))).OrderBy(h => h.Item2));
            Assert.Equal(new[] { box }, Items(points));
            Assert.Equal(new[] { circle, box }, Items(circles).OrderBy(e => e.index));
            // The query box covers x 5.5 to 6.5 at most, reaching only the capsule.
            Assert.Equal(new[] { capsule }, Items(boxes));
            Assert.Equal(circle, Phys.RayCast(new float2(-5f, 0f), new float2(1f, 0f), 20f).entity);
            Assert.Equal(box, Phys.OverlapBox(new float2(3f, 0f), new float2(0.5f, 0.5f), 45f));
        }

        // ---- the rules: entity contacts ----

        // Equal circles coming head-on along a slanted line stop where they touch, both on that line.
        [Fact]
        public void CirclesMovingIntoEachOther_StopAndSeparate_AlongTheLineBetweenThem()
        {
            using var world = World();
            var line = math.normalize(new float2(2f, 1f));
            var a = Mover(world, float2.zero, Shape("circle"));
            var b = Mover(world, line * 3f, Shape("circle"));
            world.SetVelocity(a, line * 2f);
            world.SetVelocity(b, line * -2f);

            // Each body moves at 2 toward the other. They meet at the midpoint, 1.5 along the
            // line, with centres 1 apart.
            for (var i = 0; i < 50; i++) world.Update();

            var pa = world.GetPosition(a);
            var pb = world.GetPosition(b);
            Assert.Equal(1f, math.sqrt(math.lengthsq(pb - pa)), 2); // touching: the sum of the radii
            Assert.Equal((0f, 0f), (MathF.Round(Cross(pa, line), 4), MathF.Round(Cross(pb, line), 4)));
            Near(line * 1.5f, (pa + pb) * 0.5f);
            Assert.True(math.lengthsq(world.GetVelocity(a)) < 1e-4f && math.lengthsq(world.GetVelocity(b)) < 1e-4f);
        }

        // A moving body overlapping a static one by 0.1 is pushed out along the normal of the contact:
        // the face of a rotated box, the side of a box, the corner of a diamond, the round end of a capsule.
        [Theory]
        [InlineData("box", 0f, -0.7f, 1.21244f, "ground", 30f, -0.5f, 0.86603f)] // on the upper face of a box at 30 deg
        [InlineData("capsule", 0f, -1.4f, 0f, "box", 0f, -1f, 0f)]                 // beside a box
        [InlineData("capsule", 0f, 0.3f, 1.10711f, "box", 45f, 0f, 1f)]            // flat on the top corner of a diamond
        [InlineData("box", 30f, 1.4f, 0f, "capsule", 0f, 0.86603f, 0.5f)]         // a face of a box at 30 deg on the round end
        public void BodyOverlappingAStaticShape_IsPushedOutAlongTheContactNormal(string mover, float moverDegrees,
            float x, float y, string fixedShape, float fixedDegrees, float nx, float ny)
        {
            using var world = World();
            world.CreateStaticEntity(float2.zero, 0f, Shape(fixedShape, fixedDegrees), default);
            var start = new float2(x, y);
            var body = Mover(world, start, Shape(mover, moverDegrees));

            world.Update();

            var moved = world.GetPosition(body) - start;
            var normal = new float2(nx, ny);
            // The push is checked by direction only: positive along the normal and with no
            // sideways part.
            Assert.True(math.dot(moved, normal) > 1e-3f, $"not pushed out: moved {moved}");
            Assert.Equal(0f, Cross(moved, normal), 5);
        }

        // A box sliding on a static box under a downward force keeps its speed without friction
        // and loses sqrt(friction1 * friction2) of the normal impulse each step with it.
        [Fact]
        public void Friction_SlowsABodySlidingOnAnother()
        {
            using var world = World();
            var bodies = new PhysicsEntity[2];
            for (var i = 0; i < 2; i++)
            {
                // The floor friction of 1 combines with the body friction 0.25 into sqrt(0.25 * 1)
                // = 0.5. The pairs are 10 apart in y so they never touch.
                world.CreateStaticEntity(new float2(0f, i * 10f - 0.5f), 1f, Shape("floor"), default);
                bodies[i] = Mover(world, new float2(0f, i * 10f + 0.5f), Shape("box"), i * 0.25f);
                world.SetVelocity(bodies[i], new float2(2f, 0f));
            }

            for (var step = 0; step < 10; step++)
            {
                foreach (var body in bodies) world.AddForce(body, new float2(0f, -10f));
                world.Update();
            }

            Assert.Equal(2f, world.GetVelocity(bodies[0]).x, 4);
            // 10 steps losing 0.5 * 10/50 = 0.1 each bring the speed from 2 to 1.
            Assert.Equal(2f - 10 * 0.5f * 10f / 50f, world.GetVelocity(bodies[1]).x, 4);
            Assert.Equal(0.5f, world.GetPosition(bodies[0]).y, 2);
            Assert.Equal(10.5f, world.GetPosition(bodies[1]).y, 2);
        }

        // ---- the rules: tile contacts ----

        // A circle of radius 0.25 moves along the local x axis of the default -45 degree map into tile (0, 0):
        // it stops touching the tile's edge (local x = inset), and passes where the tile is empty.
        [Theory]
        [InlineData(true, 0f)]
        [InlineData(true, 0.2f)]
        [InlineData(false, 0f)]
        public void BodyMovingOntoATile_StopsAtItsEdge_ShrunkByTheInset_OrPassesAnEmptyTile(bool solid, float inset)
        {
            var settings = PhysicsSettings.DEFAULT;
            settings.tileInsets = new List<TileInset> { new TileInset { layer = 0, cellSizeInset = inset } };
            using var world = World(settings);
            world.SetTileCollision(new int2(0, 1), 0, true); // the neighbours of an empty tile stay away
            world.SetTileCollision(new int2(0, -1), 0, true);
            if (solid) world.SetTileCollision(new int2(0, 0), 0, true);
            // Tile (0,0) spans local x 0 to 1. Its edge, moved in by the inset, stops a circle of
            // radius 0.25 at inset - 0.25: -0.25 or -0.05.
            var body = Mover(world, world.LocalToWorld(new float2(-1f, 0.5f)), Shape("small circle"));
            world.SetVelocity(body, world.LocalToWorld(new float2(2f, 0f)));

            // With no tile, 50 steps at speed 2 carry the body from local x -1 to 1.
            for (var i = 0; i < 50; i++) world.Update();

            var local = world.WorldToLocal(world.GetPosition(body));
            Assert.Equal(solid ? inset - 0.25f : 1f, local.x, 0.01f); // within the solver's allowed penetration
            Assert.Equal(0.5f, local.y, 4);
        }

        // Bodies pressed on a wall of five tiles of the default map slide without friction across three seams between
        // them at their speed (1), staying on its face: a circle, a box turned with the map and one that is not.
        [Theory]
        [InlineData("circle", 0f, 0.5f)]
        [InlineData("box", -45f, 0.5f)]
        [InlineData("box", 0f, 0.70711f)]
        public void BodyPressedOnAWallOfTiles_SlidesAcrossTheSeams_OnItsFace(string shape, float degrees, float height)
        {
            var settings = PhysicsSettings.DEFAULT;
            settings.tileMapFriction = 0f;
            using var world = World(settings);
            for (var x = 0; x < 5; x++) world.SetTileCollision(new int2(x, 0), 0, true);
            var right = world.LocalToWorld(new float2(1f, 0f));
            // Heights above the face at local y 1: 0.5 for the circle and for the box turned with
            // the map, 0.70711 for the box that is not, which stands on a corner in local space.
            var body = Mover(world, world.LocalToWorld(new float2(0.6f, 1f + height)), Shape(shape, degrees));
            world.SetVelocity(body, right);

            // 150 steps at speed 1 move the body from local x 0.6 to 3.6, across the seams at 1, 2
            // and 3.
            for (var i = 0; i < 150; i++)
            {
                world.AddForce(body, world.LocalToWorld(new float2(0f, -1f)));
                world.Update();
            }

            Assert.Equal(1f, math.dot(world.GetVelocity(body), right), 4);
            Near(new float2(3.6f, 1f + height), world.WorldToLocal(world.GetPosition(body)), 0.02f);
        }

        // A box turned with the default map, pushed into the inner corner of an L of tiles (floor (0..5, 0), wall
        // (0, 1..5)), rests against both faces: the corner tile, its faces toward the box covered, doesn't push it back.
        [Fact]
        public void BoxPushedIntoTheInnerCornerOfTiles_RestsAgainstBothFaces()
        {
            using var world = World();
            for (var i = 0; i <= 5; i++) world.SetTileCollision(new int2(i, 0), 0, true);
            for (var i = 1; i <= 5; i++) world.SetTileCollision(new int2(0, i), 0, true);
            var push = world.LocalToWorld(new float2(-1f, -1f));
            var body = Mover(world, world.LocalToWorld(new float2(2.5f, 2.5f)), Shape("box", -45f));
            world.SetVelocity(body, push);

            for (var i = 0; i < 150; i++)
            {
                world.AddForce(body, push);
                world.Update();
            }

            // Floor face at local y 1, wall face at local x 1, half size 0.5: the box rests with
            // its centre at (1.5, 1.5).
            Near(new float2(1.5f, 1.5f), world.WorldToLocal(world.GetPosition(body)), 0.01f);
        }

        // ---- the rules: queries ----

        static PhysicsEntity Target(PhysicsWorld world, string shape, float degrees, bool trigger, byte layer = 0)
        {
            // As a trigger the shape is placed in the trigger list with no collider, so the
            // queries must find triggers as well.
            var triggers = new ValueTypeList4<ColliderData>();
            if (trigger) triggers.Add(Shape(shape, degrees, layer));
            return world.CreateStaticEntity(float2.zero, 0f, trigger ? ColliderData.none : Shape(shape, degrees, layer),
                triggers);
        }

        // A ray (radius 0) or a circle of radius 0.25 cast at a shape centred on (0, 0): the hit point on the shape,
        // its outward normal there, and the distance travelled (0 when the circle starts overlapping).
        [Theory]
        [InlineData("wide box", 30f, false, 0f, -5f, 0f, 1f, 0f, -1f, 0f, -0.5f, 0.86603f, 4f)]
        [InlineData("circle", 0f, false, 0f, -5f, 0.3f, 1f, 0f, -0.4f, 0.3f, -0.8f, 0.6f, 4.6f)]
        [InlineData("capsule", 0f, false, 0f, -5f, 0.3f, 1f, 0f, -0.9f, 0.3f, -0.8f, 0.6f, 4.1f)]
        [InlineData("capsule", 0f, false, 0f, 0.2f, 5f, 0f, -1f, 0.2f, 0.5f, 0f, 1f, 4.5f)]
        [InlineData("circle", 0f, true, 0f, -5f, 0.3f, 1f, 0f, -0.4f, 0.3f, -0.8f, 0.6f, 4.6f)]
        [InlineData("box", 45f, false, 0.25f, -5f, 0f, 1f, 0f, -0.70711f, 0f, -1f, 0f, 4.04289f)]
        [InlineData("circle", 0f, false, 0.25f, -5f, 0.3f, 1f, 0f, -0.45826f, 0.2f, -0.91652f, 0.4f, 4.31261f)]
        [InlineData("capsule", 0f, false, 0.25f, -5f, 0f, 1f, 0f, -1f, 0f, -1f, 0f, 3.75f)]
        [InlineData("capsule", 0f, false, 0.25f, 0.2f, 5f, 0f, -1f, 0.2f, 0.5f, 0f, 1f, 4.25f)]
        [InlineData("capsule", 0f, true, 0.25f, -5f, 0f, 1f, 0f, -1f, 0f, -1f, 0f, 3.75f)]
        [InlineData("wide box", 30f, false, 0.25f, -0.3f, 0.51962f, 1f, 0f, -0.175f, 0.30311f, -0.5f, 0.86603f, 0f)]
        [InlineData("capsule", 0f, false, 0.25f, 0f, 0.6f, 1f, 0f, 0f, 0.35f, 0f, 1f, 0f)]
        public void Casts_HitEachShape_AtThePointNormalAndDistance(string shape, float degrees, bool trigger,
            float radius, float ox, float oy, float dx, float dy, float px, float py, float nx, float ny, float distance)
        {
            // Circle example: a ray at y 0.3 meets radius 0.5 at x -0.4, with normal (-0.4, 0.3) /
            // 0.5 = (-0.8, 0.6), after 4.6. With radius 0.25 the radii add to 0.75, giving contact
            // at x -0.68739 and a distance of 4.31261. Rows with distance 0 start overlapping.
            using var world = World();
            var target = Target(world, shape, degrees, trigger);
            var origin = new float2(ox, oy);
            var direction = new float2(dx, dy);

            var hit = radius == 0f
                ? world.rayCaster.RayCast(origin, direction, 10f)
                : world.rayCaster.CircleCast(origin, direction, radius, 10f);

            Assert.Equal(target, hit.entity);
            Near(new float2(px, py), hit.point);
            Near(new float2(nx, ny), hit.normal);
            Assert.Equal(distance, hit.distance, 4);
        }

        // A ray ending at 5.95 reaches the bounds of a 2 x 1 box turned by 30 degrees at (6, 5) but not the box
        // (at 6): RayCastAll returns only the circle and the box before it, as RayCast would.
        [Fact]
        public void RayCastAll_SkipsATurnedBoxBeyondTheDistance_ThatItsBoundsReach()
        {
            using var world = World();
            var circle = world.CreateStaticEntity(new float2(2f, 5f), 0f, Shape("circle"), default);
            var box = world.CreateStaticEntity(new float2(4f, 5f), 0f, Shape("box"), default);
            // The turned box's bounds reach from x 6 - (cos 30 + 0.5 * sin 30) ≈ 4.884, before the
            // ray's end at 4.95, while the box itself starts at x 5.
            world.CreateStaticEntity(new float2(6f, 5f), 0f, Shape("wide box", 30f), default);

            var hits = Items(world.rayCaster.RayCastAll(new float2(-1f, 5f), new float2(1f, 0f), 5.95f, Allocator.Temp));

            Assert.Equal(new[] { circle, box }, hits.Select(h => h.entity).OrderBy(e => e.index));
        }

        // Points, small circles (radius 0.05) and small boxes (0.1 x 0.1) just inside or just outside a shape
        // centred on (0, 0). The first point is inside the box at 30 deg and outside it unrotated or turned by -30 deg;
        // the second is outside it and inside it turned by -30 deg.
        [Theory]
        [InlineData("wide box", 30f, false, "point", 0.57942f, 0.79641f, true)]   // local (0.9, 0.4)
        [InlineData("wide box", 30f, false, "point", -0.35f, 0.60622f, false)]    // local (0, 0.7)
        [InlineData("wide box", 30f, false, "circle", 0.57942f, 0.79641f, true)]
        [InlineData("wide box", 30f, false, "circle", -0.35f, 0.60622f, false)]
        [InlineData("wide box", 30f, false, "box", 0.57942f, 0.79641f, true)]
        [InlineData("wide box", 30f, false, "box", -0.35f, 0.60622f, false)]
        [InlineData("circle", 0f, false, "point", 0.3f, 0.3f, true)]
        [InlineData("circle", 0f, false, "point", 0.4f, 0.4f, false)]
        [InlineData("capsule", 0f, false, "point", 0.85f, 0.3f, true)]            // in the round end
        [InlineData("capsule", 0f, false, "point", 0.5f, 0.8f, false)]            // above the round end
        [InlineData("capsule", 0f, true, "point", 0.85f, 0.3f, true)]
        [InlineData("capsule", 0f, true, "circle", 0.5f, 0.8f, false)]
        public void Overlaps_FindEachShape_OnlyWhereItIs(string shape, float degrees, bool trigger, string query,
            float x, float y, bool inside)
        {
            using var world = World();
            var target = Target(world, shape, degrees, trigger);
            var at = new float2(x, y);

            var found = query switch
            {
                "point" => world.rayCaster.OverlapPoint(at),
                "circle" => world.rayCaster.OverlapCircle(at, 0.05f),
                _ => world.rayCaster.OverlapBox(at, new float2(0.1f, 0.1f), 0f)
            };

            Assert.Equal(inside ? target : PhysicsEntity.invalid, found);
        }

        // A collider on layer 3 and a trigger on layer 4: each query sees only the layers of its mask.
        [Theory]
        [InlineData(1 << 3, true)]
        [InlineData(1 << 4, true)]
        [InlineData(~((1 << 3) | (1 << 4)), false)]
        public void Queries_MissWhatTheLayerMaskExcludes(int layerMask, bool hits)
        {
            using var world = World();
            var triggers = new ValueTypeList4<ColliderData>();
            triggers.Add(Shape("box", 0f, 4));
            var e = world.CreateStaticEntity(float2.zero, 0f, Shape("circle", 0f, 3), triggers);
            var caster = world.rayCaster;
            var expected = hits ? e : PhysicsEntity.invalid;

            // Every query is placed where both the layer-3 circle and the layer-4 box cover it, so
            // the mask alone decides whether it hits.
            Assert.Equal(expected, caster.RayCast(new float2(-5f, 0.45f), new float2(1f, 0f), 10f, layerMask).entity);
            Assert.Equal(expected, caster.CircleCast(new float2(-5f, 0f), new float2(1f, 0f), 0.1f, 10f, layerMask).entity);
            Assert.Equal(expected, caster.OverlapPoint(new float2(0.1f, 0.1f), layerMask));
            Assert.Equal(expected, caster.OverlapCircle(new float2(0.1f, 0f), 0.1f, layerMask));
            Assert.Equal(expected, caster.OverlapBox(new float2(0f, 0.1f), new float2(0.1f, 0.1f), 0f, layerMask));
        }
    }
}
