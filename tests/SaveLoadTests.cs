// Tests of saving, loading and checksums, through PhysicsWorld as a game would.
using System;
using System.Linq;
using AldeTec;
using AldeTec.Collision;
using GGECS;
using GGECS.Serialization;
using GGUtil.Containers;
using GGUtil.Math;
using GGUtil.Serialization;
using Unity.Collections;
using Unity.Mathematics;
using Xunit;

namespace GGPhysics.Tests
{
    public class SaveLoadTests
    {
        static readonly int2 Tile = new int2(3, 0);

        static PhysicsWorld World()
        {
            var settings = PhysicsSettings.DEFAULT;
            settings.tileMapRotationDegrees = 0f;
            return new PhysicsWorld("world", settings);
        }

        static ColliderData Shape(ColliderType type, float size) =>
            new ColliderData(type, 0, new float2(size, size), spinor.identity);

        // A tile at x 3..4, a static box at (0, 3) and two circles moving towards them; stepped 5 times.
        static (PhysicsEntity toTile, PhysicsEntity toBox, PhysicsEntity box) Scene(PhysicsWorld w)
        {
            w.SetTileCollision(Tile, 0, true);
            var box = w.CreateStaticEntity(new float2(0f, 3f), 0f, Shape(ColliderType.Box, 1f), default);
            var toTile = w.CreateKinematicEntity(new float2(0f, 0.5f), 1f, 0f, 0f, Shape(ColliderType.Circle, 1f), default, false);
            var toBox = w.CreateKinematicEntity(new float2(0f, 1.2f), 1f, 0f, 0f, Shape(ColliderType.Circle, 0.4f), default, false);
            w.SetVelocity(toTile, new float2(4f, 0f));
            w.SetVelocity(toBox, new float2(0f, 3f));
            Step(w, 5);
            return (toTile, toBox, box);
        }

        static void Step(PhysicsWorld w, int steps) { for (var i = 0; i < steps; i++) w.Update(); }

        // ---- full state (Serialize / Deserialize) ----

        // B holds a body of its own and a pending command: Deserialize drops both, then B steps exactly like A.
        [Fact]
        public void Deserialize_GivesAWorldThatStepsOnLikeTheOriginal()
        {
            using var a = World();
            using var b = World();
            var (toTile, toBox, _) = Scene(a);
            Scene(b);
            // An extra body and a queued force of -500 on toBox that only b has; if either
            // outlived Deserialize, toBox would be pushed aside or the checksums below would
            // differ.
            b.CreateKinematicEntity(new float2(9f, 9f), 1f, 0f, 0f, Shape(ColliderType.Circle, 1f), default, false);
            b.GetPhysicsCommandBuffer(false, false).AddForce(toBox, new float2(-500f, 0f), ForceType.Force, 0);

            using var writer = new MemoryWriter(Allocator.Persistent);
            a.Serialize(writer);
            // The reader is built from the writer, so it reads back exactly the bytes a.Serialize
            // wrote.
            using var reader = new MemoryReader(writer);
            b.Deserialize(reader);
            Step(a, 40);
            Step(b, 40);

            // Without contacts toTile would reach x 3.6 after 45 steps, so these bounds show the
            // compared run includes collisions.
            Assert.True(a.GetPosition(toTile).x < 2.6f && a.GetPosition(toBox).y < 2.4f, "the scene collides");
            Assert.Equal((a.GetPosition(toTile), a.GetPosition(toBox)), (b.GetPosition(toTile), b.GetPosition(toBox)));
            // The full and map checksums are compared as well, so state beyond these two positions
            // must match too.
            Assert.Equal((a.GetFullChecksum(), a.GetMapChecksum()), (b.GetFullChecksum(), b.GetMapChecksum()));
        }

        // Rollback: three touching circles pushed at a wall; saved, stepped, read back into the same world (whose
        // contact caches then hold later contacts) and stepped again, they take exactly the same path.
        [Fact]
        public void Deserialize_IntoTheSameWorld_ReplaysBitEqual()
        {
            using var w = World();
            // Centres about 0.95 apart, under the diameter 1, so neighbouring circles start
            // overlapping; the small y offsets make their contacts off-axis.
            var circles = new[] { new float2(0f, 0f), new float2(0.95f, 0.1f), new float2(1.9f, -0.1f) }.Select(p =>
                w.CreateKinematicEntity(p, 2f, 0f, 0f, Shape(ColliderType.Circle, 1f), default, false)).ToArray();
            // A box 1 wide and 3 tall at x 4; its left face at x 3.5 is what the pushed row ends
            // against.
            w.CreateStaticEntity(new float2(4f, 0f), 0f, new ColliderData(ColliderType.Box, 0, new float2(1f, 3f), spinor.identity), default);
            // Each of the 30 steps pushes the first circle, steps once and records all three
            // positions, so a run yields 90 positions in order; the lambda reads w and circles
            // each time, so it runs on whatever state w holds when called.
            float2[] Run() => Enumerable.Range(0, 30).SelectMany(_ =>
            {
                w.AddForce(circles[0], new float2(20f, 0.3f));
                w.Update();
                return circles.Select(w.GetPosition);
            }).ToArray();

            using var writer = new MemoryWriter(Allocator.Persistent);
            w.Serialize(writer);
            var once = Run();
            using var reader = new MemoryReader(writer);
            w.Deserialize(reader);
            // Assert.Equal compares the 90 float2 values exactly, with no tolerance, so any drift
            // after the rewind fails it.
            Assert.Equal(once, Run());
        }

        // ---- the save/load manager loads the saved bodies into another world as new entities ----

        [Fact]
        public void SaveLoadManager_LoadsBodiesAsNewEntities_ThatCollideAndAreHit()
        {
            using var a = World();
            using var b = World();
            var (toTile, toBox, box) = Scene(a);
            // Created, destroyed and removed by a step before the save, so the remapper must map
            // it to invalid.
            var gone = a.CreateKinematicEntity(new float2(-5f, 0f), 1f, 0f, 0f, Shape(ColliderType.Circle, 1f), default, false);
            a.DestroyEntity(gone);
            a.Update();
            // b's own body, which the load must leave in place, unlike Deserialize in the first
            // test.
            var own = b.CreateStaticEntity(new float2(-9f, 0f), 0f, Shape(ColliderType.Box, 1f), default);

            var data = new ECSStaticLoadData();
            using var writer = new MemoryWriter(Allocator.Persistent);
            // Complete waits for the save job, so the writer holds every byte before the reader is
            // made from it.
            a.saveLoadManager.ScheduleSave(writer, default).Complete();
            using var reader = new MemoryReader(writer);
            b.saveLoadManager.ScheduleLoadAll(reader, data, default).Complete();
            // Maps entities of world a, as written in the save, to the new entities the load
            // created in b.
            var remap = data.remapCache.GetPhysicsEntityRemapper(b);
            var (newTile, newBox, newStatic) = (remap.Map(toTile), remap.Map(toBox), remap.Map(box));

            Assert.Equal(PhysicsEntity.invalid, remap.Map(gone));
            Assert.True(b.IsEntityValid(own));
            // All four distinct: the loaded bodies got fresh handles that clash neither with each
            // other nor with own.
            Assert.Equal(4, new[] { own, newTile, newBox, newStatic }.Distinct().Count());
            Assert.Equal(a.GetPosition(toTile), b.GetPosition(newTile));
            Assert.True(b.GetTileCollision(Tile, 0));
            // A ray down the line x 0 from y 9 reaches the box's top face at y 3.5 first; toBox
            // lies below it.
            Assert.Equal(newStatic, b.rayCaster.RayCast(new float2(0f, 9f), new float2(0f, -1f), 20f).entity);

            // No velocity is set in b, so the bounds below hold only if each body's velocity came
            // across with its position.
            Step(b, 40);
            Assert.InRange(b.GetPosition(newTile).x, 2.3f, 2.6f);   // stopped by the tile at x = 3
            Assert.InRange(b.GetPosition(newBox).y, 2.1f, 2.4f);    // stopped by the box's face at y = 2.5
        }

        // ---- the formats are checked: bytes of the other kind are refused and the world is left as it was ----

        [Fact]
        public void Load_RefusesBytesOfTheOtherFormat_AndRemapperNeedsALoad()
        {
            using var w = World();
            var (toTile, _, _) = Scene(w);
            var before = w.GetFullChecksum();
            using var saved = new MemoryWriter(Allocator.Persistent);
            using var full = new MemoryWriter(Allocator.Persistent);
            // The same state is written in both formats, the save manager's and Serialize's, so
            // each reader holds bytes of the format the other loader expects.
            w.saveLoadManager.ScheduleSave(saved, default).Complete();
            w.Serialize(full);
            using var savedReader = new MemoryReader(saved);
            using var fullReader = new MemoryReader(full);
            var data = new ECSStaticLoadData();

            Assert.Throws<InvalidOperationException>(() => w.Deserialize(savedReader));
            Assert.Throws<InvalidOperationException>(() => w.saveLoadManager.ScheduleLoadAll(fullReader, data, default).Complete());
            // data was never filled by a successful load, so asking it for a remapper throws as
            // well.
            Assert.Throws<InvalidOperationException>(() => data.remapCache.GetPhysicsEntityRemapper(w));
            Assert.Equal(before, w.GetFullChecksum());
            Assert.True(w.IsEntityValid(toTile));
        }

        // ---- checksums ----

        [Fact]
        public void Checksums_AgreeForTheSameCalls_AndTellAMovedBodyOrAChangedTile()
        {
            using var a = World();
            using var b = World();
            var (toTile, _, _) = Scene(a);
            Scene(b);
            Assert.Equal(Sums(a), Sums(b));

            // A shift of 0.01 in one body's position must change the full, job and per-component
            // checksums, while the map checksum stays equal.
            b.SetPosition(toTile, b.GetPosition(toTile) + new float2(0.01f, 0f));
            var (sa, sb) = (Sums(a), Sums(b));
            Assert.NotEqual(sa.full, sb.full);
            Assert.NotEqual(sa.world, sb.world);
            Assert.NotEqual(sa.comps, sb.comps);
            Assert.Equal(sa.map, sb.map);

            b.SetTileCollision(Tile, 1, true); // the same tile, one more layer
            Assert.NotEqual(a.GetMapChecksum(), b.GetMapChecksum());
        }

        /// <summary>
        /// Four checksums of w: GetFullChecksum, the value GetChecksum's job writes into item, the
        /// per-component checksums joined into one string so that tuple equality compares their
        /// contents, and GetMapChecksum.
        /// </summary>
        static (uint full, uint world, string comps, uint map) Sums(PhysicsWorld w)
        {
            // Zeroed so item holds a defined value; the job must be completed before it is read.
            var item = new NativeItem<uint>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            using var all = new NativeHashMap<ECSComponentId, uint>(4, Allocator.Persistent);
            using var comps = w.GetInternalCompChecksums(Allocator.Persistent);
            w.GetChecksum(item, all).Complete();
            var world = item.GetValue();
            item.Dispose();
            return (w.GetFullChecksum(), world, string.Join(",", Enumerable.Range(0, comps.Length).Select(i => comps[i])),
                w.GetMapChecksum());
        }
    }
}
