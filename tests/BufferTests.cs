// Tests of the deferred buffers, the transaction, prediction and the after-step schedulers.
using System;
using AldeTec;
using AldeTec.Collision;
using GGUtil.Math;
using GGUtil.Misc;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Xunit;

namespace GGPhysics.Tests
{
    /// <summary>
    /// Each test builds its own world with `using`, so nothing carries over between tests.
    /// </summary>
    public class BufferTests
    {
        static PhysicsWorld NewWorld() => new PhysicsWorld("buffers", PhysicsSettings.DEFAULT);

        static ColliderData Circle(float diameter = 1f) =>
            new ColliderData(ColliderType.Circle, 0, new float2(diameter, diameter), spinor.identity);

        /// <summary>
        /// Bodies start with invMass 1, the value the mass and rollback assertions below start
        /// from.
        /// </summary>
        static PhysicsEntity Body(PhysicsWorld w, float2 position, bool sleepable = false,
            ValueTypeList4<ColliderData> triggers = default) =>
            w.CreateKinematicEntity(position, 1f, 0f, 0f, Circle(), triggers, sleepable);

        // static bodies are not re-entered in the grid by the step: only the code under test puts them there
        static PhysicsEntity Static(PhysicsWorld w, float2 position) =>
            w.CreateStaticEntity(position, 0f, Circle(), default);

        /// <summary>
        /// Persistent allocation: callers hold the desc with `using`. No position is set, so the
        /// entity is created at the origin, where the overlap checks look for it.
        /// </summary>
        static NativeCreatePhysicsEntityDesc Desc(bool kinematic = true) =>
            new NativeCreatePhysicsEntityDesc(new PhysicsEntityDesc
            {
                isKinematic = kinematic, invMass = 1f, collisionData = Circle()
            }, Allocator.Persistent);

        // ---- deferred command buffer ----

        [Fact]
        public void CommandBuffer_AppliesItsCommandsAtTheNextUpdate_NotBefore()
        {
            using var w = NewWorld();
            var e = Static(w, float2.zero);
            // A cell well away from the body, so the tile cannot stop the ray below.
            var cell = new int2(20, -20);

            var cb = w.GetPhysicsCommandBuffer(false, false);
            cb.EnqueueSetPosition(e, new float2(4f, 0f), 0);
            cb.SetTileCollision(cell, 0, true, 0);

            // Nothing enqueued is visible before the Update: position and tile are still the old
            // ones.
            Assert.Equal(float2.zero, w.GetPosition(e));
            Assert.False(w.GetTileCollision(cell, 0));

            w.Update();

            Assert.Equal(new float2(4f, 0f), w.GetPosition(e));
            Assert.True(w.GetTileCollision(cell, 0));
            // Static bodies are not re-entered by the step, so a hit at the new position shows the
            // flushed command moved the body in the grid too.
            var hit = w.GetPhysicsCommandBuffer(false, true).RayCast(new float2(-5f, 0f), new float2(1f, 0f), 20f);
            Assert.Equal(e, hit.entity);
            // The ray starts at x -5 and meets the circle of radius 0.5 centred at x 4, at x 3.5:
            // 3.5 - (-5) = 8.5.
            Assert.Equal(8.5f, hit.distance, 3);
        }

        [Fact]
        public void CommandBuffer_BodyCommands_ChangeForceMassDragVelocityAndKind()
        {
            using var w = NewWorld();
            var e = Body(w, float2.zero);
            var s = Body(w, new float2(10f, 0f));
            float dt = w.fixedDeltaTime;

            var cb = w.GetPhysicsCommandBuffer(false, false);
            cb.AddForce(e, new float2(100f, 0f), ForceType.Force, 0);
            // With invMass 1, a force of 1/dt over one step gives velocity 1 along y and none
            // along x.
            cb.SetForce(e, new float2(0f, 1f / dt), 0); // replaces the force added before
            cb.SetMass(s, 4f, 0);
            cb.SetDrag(s, 2f, 0);
            cb.EnqueueSetVelocity(s, new float2(0f, -3f), 0);
            w.Update();

            var v = w.GetVelocity(e);
            Assert.Equal(0f, v.x, 4);
            Assert.Equal(1f, v.y, 4);
            var state = w.GetState(s);
            // Mass 4 gives invMass 1/4 = 0.25.
            Assert.Equal(0.25f, state.invMass, 6);
            Assert.Equal(2f, state.drag);
            // The set velocity is divided by (1 + dt * drag). At dt 0.02: -3 / 1.04 ≈ -2.885.
            Assert.Equal(-3f / (1f + dt * 2f), state.velocity.y, 4);

            // A new uncached buffer is fetched for each Update here.
            cb = w.GetPhysicsCommandBuffer(false, false);
            cb.EnqueueSetStatic(s, 0);
            w.Update();
            Assert.False(w.IsKinematic(s));
            // Only s became static; e is still kinematic.
            Assert.Equal(1, w.GetDebugWorldState().staticEntities);

            cb = w.GetPhysicsCommandBuffer(false, false);
            cb.EnqueueSetKinematic(s, 2f, 0f, 0);
            w.Update();
            Assert.True(w.IsKinematic(s));
            // Mass 2 gives invMass 0.5.
            Assert.Equal(0.5f, w.GetState(s).invMass, 6);
        }

        [Fact]
        public void CommandBuffer_SetColliderAndSetTrigger_ChangeOrRemoveShapes()
        {
            using var w = NewWorld();
            var plain = Body(w, float2.zero);
            var triggers = new ValueTypeList4<ColliderData>();
            triggers.Add(Circle(2f));
            triggers.Add(Circle(3f));
            var withTriggers = Body(w, new float2(20f, 0f), triggers: triggers);
            var grown = Static(w, new float2(-20f, 0f));

            var cb = w.GetPhysicsCommandBuffer(false, false);
            // ColliderData.none removes the shape instead of replacing it.
            cb.SetCollider(plain, ColliderData.none, 0);
            // The first trigger id is removed and the next one is resized, so the two commands
            // address different triggers.
            cb.SetTrigger(withTriggers, PhysicsWorld.START_TRIGGER_ID, ColliderData.none, 0);
            cb.SetTrigger(withTriggers, PhysicsWorld.START_TRIGGER_ID + 1, Circle(5f), 0);
            cb.SetCollider(grown, Circle(4f), 0);
            w.Update();

            // the removed collider stays removed, and the body leaves the grid
            Assert.False(w.HasCollisionCollider(plain));
            // The plain body was the only shape at the origin, so an empty result shows it left
            // the grid.
            Assert.False(w.rayCaster.OverlapPoint(float2.zero).IsValid());
            // one of two triggers removed, the other changed
            var left = w.GetTriggers(withTriggers, out var ids);
            Assert.Equal(1, ids.Count);
            // The remaining trigger keeps its own id and is not renumbered after the first is
            // removed.
            Assert.Equal(PhysicsWorld.START_TRIGGER_ID + 1, ids[0]);
            Assert.Equal(5f, left[0].size.x);
            // a changed collider is re-entered in the grid with its new bounds
            Assert.Equal(4f, w.GetColliderXSize(grown));
            // -18.5 is 1.5 from the centre at -20: outside the old radius 0.5 and inside the new
            // radius 2. A static body only gets there if SetCollider re-enters it.
            Assert.Equal(grown, w.rayCaster.OverlapPoint(new float2(-18.5f, 0f)));
        }

        [Fact]
        public void CachedCreationOrDestructionBuffer_DoesNotCancelAPendingCommandBufferFlush()
        {
            using var w = NewWorld();
            var e = Body(w, float2.zero);

            w.GetPhysicsCommandBuffer(false, false).EnqueueSetPosition(e, new float2(3f, 0f), 0);
            // Fetching a cached creation buffer after a command is enqueued must not stop that
            // command from applying at the Update.
            w.GetPhysicsCreationBuffer(true);
            w.Update();
            Assert.Equal(new float2(3f, 0f), w.GetPosition(e));

            w.GetPhysicsCommandBuffer(false, false).EnqueueSetPosition(e, new float2(5f, 0f), 0);
            // The same rule holds for a cached destruction buffer.
            w.GetPhysicsDestructionBuffer(true);
            w.Update();
            Assert.Equal(new float2(5f, 0f), w.GetPosition(e));
        }

        // ---- creation and destruction buffers ----

        [Fact]
        public void CreationAndDestructionBuffers_CreateIntoTheGridAndDestroy_AtTheNextUpdate()
        {
            using var w = NewWorld();
            using var desc = Desc(kinematic: false);

            var e = w.GetPhysicsCreationBuffer(false).CreateEntity(desc, 0);
            // The handle is returned at once, but the entity only becomes valid at the Update.
            Assert.False(w.IsEntityValid(e));
            w.Update();
            Assert.True(w.IsEntityValid(e));
            // The static body is found in the grid right after the Update, although the step does
            // not re-enter static bodies.
            Assert.Equal(e, w.rayCaster.OverlapPoint(float2.zero));

            w.GetPhysicsDestructionBuffer(false).EnqueueDestroyEntity(e, 0);
            // Destruction is deferred as well: the entity stays valid until the Update.
            Assert.True(w.IsEntityValid(e));
            w.Update();
            Assert.False(w.IsEntityValid(e));
            Assert.False(w.rayCaster.OverlapPoint(float2.zero).IsValid());
        }

        [Fact]
        public void CreationBuffer_DestroyEntity_RemovesItFromWorldAndGrid()
        {
            using var w = NewWorld();
            var e = Body(w, float2.zero);

            // The creation buffer can also destroy, and that destruction is deferred the same way.
            w.GetPhysicsCreationBuffer(false).DestroyEntity(e, 0);
            Assert.True(w.IsEntityValid(e));
            w.Update();
            Assert.False(w.IsEntityValid(e));
            Assert.False(w.rayCaster.OverlapPoint(float2.zero).IsValid());
        }

        [Fact]
        public void CachedBuffers_UpdatedBeforeUse_ApplyAtTheNextUpdate()
        {
            using var w = NewWorld();
            using var desc = Desc(kinematic: false);
            var victim = Body(w, new float2(10f, 0f));
            var moved = Body(w, new float2(-10f, 0f));
            var create = w.GetPhysicsCreationBuffer(true);
            var destroy = w.GetPhysicsDestructionBuffer(true);
            // All three cached buffers are fetched before the Update below and written only after
            // it.
            var commands = w.GetPhysicsCommandBuffer(false, true);
            w.Update();

            // Each cached buffer is passed through its Update call before it is written. This is
            // the order the test name requires.
            w.UpdatePhysicsCreationBuffer(ref create);
            var created = create.CreateEntity(desc, 0);
            w.Update();
            Assert.Equal(created, w.rayCaster.OverlapPoint(float2.zero));

            w.UpdatePhysicsDestructionBuffer(ref destroy);
            destroy.EnqueueDestroyEntity(victim, 0);
            w.Update();
            Assert.False(w.IsEntityValid(victim));

            w.UpdatePhysicsCommandBuffer(ref commands, false);
            commands.EnqueueSetPosition(moved, new float2(-7f, 0f), 0);
            w.Update();
            Assert.Equal(new float2(-7f, 0f), w.GetPosition(moved));
        }

        // ---- transaction ----

        [Fact]
        public void Transaction_CreatesMovesAndDestroys_AtOnce()
        {
            using var w = NewWorld();
            using var desc = Desc();
            // A transaction acts at once: no Update is called anywhere in this test.
            var t = w.GetPhysicsTransaction();

            var e = t.CreateEntity(desc);
            Assert.True(w.IsEntityValid(e));
            Assert.Equal(e, w.rayCaster.OverlapPoint(float2.zero));

            t.SetPosition(e, new float2(5f, 0f));
            Assert.Equal(new float2(5f, 0f), w.GetPosition(e));
            Assert.Equal(e, t.OverlapPoint(new float2(5f, 0f)));
            // The old grid entry is removed when the transaction moves the body, not only the new
            // one added.
            Assert.False(t.OverlapPoint(float2.zero).IsValid());

            t.DestroyEntity(e);
            Assert.False(w.IsEntityValid(e));
            Assert.False(w.rayCaster.OverlapPoint(new float2(5f, 0f)).IsValid());
        }

        [Fact]
        public void Transaction_CreateEntities_PutsEachAtItsPositionInTheGrid()
        {
            using var w = NewWorld();
            using var desc = Desc();
            var positions = new NativeArray<float2>(3, Allocator.Persistent);
            // The positions are 4 apart, (0,2), (4,2) and (8,2), so circles of diameter 1 never
            // overlap and each point finds only its own entity.
            for (int i = 0; i < 3; i++) positions[i] = new float2(4f * i, 2f);

            using var entities = w.GetPhysicsTransaction().CreateEntities(desc, positions, Allocator.Persistent);

            Assert.Equal(3, entities.Length);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(positions[i], w.GetPosition(entities[i]));
                Assert.True(w.IsKinematic(entities[i]));
                Assert.Equal(entities[i], w.rayCaster.OverlapPoint(positions[i]));
            }
            positions.Dispose();
        }

        [Fact]
        public void Transaction_SyncEntity_AppliesTheDescAndReentersTheGrid()
        {
            using var w = NewWorld();
            var e = Body(w, float2.zero);
            var t = w.GetPhysicsTransaction();
            // A 6 x 2 box covers x up to 3, which the old circle of radius 0.5 did not reach.
            var desc = new PhysicsEntityDesc
            {
                isKinematic = false, friction = 0.5f,
                collisionData = new ColliderData(ColliderType.Box, 0, new float2(6f, 2f), spinor.identity)
            };
            desc.triggerDatas.Add(Circle(1f));

            t.SyncEntity(e, desc);

            Assert.False(w.IsKinematic(e));
            Assert.Equal(ColliderType.Box, w.GetCollisionCollider(e).type);
            var triggers = t.GetTriggers(e);
            Assert.Equal(1, triggers.Count);
            // The only trigger in the desc gets the first trigger id.
            Assert.Equal(PhysicsWorld.START_TRIGGER_ID, triggers[0].colliderId);
            // (2.5, 0) is inside the new box and outside the old circle, so the hit shows the grid
            // entry was replaced.
            Assert.Equal(e, w.rayCaster.OverlapPoint(new float2(2.5f, 0f)));
        }

        [Fact]
        public void Transaction_WakeUpAndTiles_TakeEffectAtOnce()
        {
            using var w = NewWorld();
            var e = Body(w, float2.zero, sleepable: true);
            // A still, sleepable body falls asleep within a few updates; the cap keeps the loop
            // bounded, and the next assertion catches the case where it never sleeps.
            for (int i = 0; i < 20 && !w.GetState(e).isAsleep; i++) w.Update();
            Assert.True(w.GetState(e).isAsleep);

            var t = w.GetPhysicsTransaction();
            t.WakeUp(e);
            Assert.False(w.GetState(e).isAsleep);

            var cell = new int2(2, -1);
            t.SetTileCollision(cell, 1, true);
            Assert.True(w.GetTileCollision(cell, 1));
            // HasTileCollision takes a layer mask, GetTileCollision a layer index: 1 << 1 is layer
            // 1.
            Assert.True(t.HasTileCollision(cell, 1 << 1));
            // Setting the layers replaces the whole mask, so layer 1 is cleared as layer 4 is set.
            t.SetTileCollisionLayers(cell, 1 << 4);
            Assert.False(w.GetTileCollision(cell, 1));
            Assert.True(w.GetTileCollision(cell, 4));
            t.RemoveAllTileCollision(cell);
            Assert.False(w.GetTileCollision(cell, 4));
        }

        // ---- prediction and rollback ----

        [Fact]
        public void Prediction_MovesOnlyThePredictedEntity_AndRollbackRestoresItExactly()
        {
            using var w = NewWorld();
            var e = Body(w, float2.zero);
            var other = Body(w, new float2(5f, 0f));
            w.SetVelocity(e, new float2(1f, 0f));
            w.SetVelocity(other, new float2(1f, 0f));
            float dt = w.fixedDeltaTime;

            // The predicted entity is chosen before the state is stored, and both before any
            // Predict.
            w.SetPredictingEntity(e);
            w.StoreState();
            uint checksum = w.GetFullChecksum();
            w.Predict();
            w.Predict();

            // Two predictions at velocity 1 move e by 2 * dt. The other body keeps its place
            // because Predict moves only the predicted entity.
            Assert.Equal(2f * dt, w.GetPosition(e).x, 5);
            Assert.Equal(new float2(5f, 0f), w.GetPosition(other));

            w.RollbackState();
            Assert.Equal(float2.zero, w.GetPosition(e));
            Assert.Equal(new float2(1f, 0f), w.GetVelocity(e));
            // Rollback restores everything the full checksum covers, not only position and
            // velocity.
            Assert.Equal(checksum, w.GetFullChecksum());
            w.Update();
            // One real Update after the rollback moves e by dt from the origin, so the predictions
            // left no trace.
            Assert.Equal(dt, w.GetPosition(e).x, 5);
        }

        [Fact]
        public void Prediction_CommandBuffer_ActsOnThePredictedEntityOnly_AndSleepableIsRefused()
        {
            using var w = NewWorld();
            var e = Body(w, float2.zero);
            var other = Body(w, new float2(5f, 0f));
            w.SetPredictingEntity(e);
            w.StoreState();

            // The first argument asks for the prediction buffer; its commands apply at the next
            // Predict.
            var cb = w.GetPhysicsCommandBuffer(true, false);
            cb.EnqueueSetPosition(e, new float2(2f, 0f), 0);
            cb.EnqueueSetPosition(other, new float2(9f, 0f), 0);
            cb.AddForce(e, new float2(0f, 1f / w.fixedDeltaTime), ForceType.Force, 0);
            w.Predict();

            Assert.Equal(2f, w.GetPosition(e).x, 5);
            // The force of 1/dt with invMass 1 gives velocity 1 along y after one prediction.
            Assert.Equal(1f, w.GetVelocity(e).y, 4);
            // The command for the other body was enqueued but has no effect, because it is not the
            // predicted entity.
            Assert.Equal(new float2(5f, 0f), w.GetPosition(other));
            w.RollbackState();
            Assert.Equal(float2.zero, w.GetPosition(e));

            // what the rollback restores may be set too
            cb = w.GetPhysicsCommandBuffer(true, false);
            cb.EnqueueSetVelocity(e, new float2(3f, 0f), 0);
            cb.SetMass(e, 2f, 0);
            w.Predict();
            // Velocity 3 for one predicted step moves x by 3 * dt.
            Assert.Equal(3f * w.fixedDeltaTime, w.GetPosition(e).x, 5);
            Assert.Equal(0.5f, w.GetState(e).invMass);
            w.RollbackState();
            // A mass changed during prediction is rolled back to the stored invMass 1.
            Assert.Equal(1f, w.GetState(e).invMass);

            var sleepable = Body(w, new float2(-5f, 0f), sleepable: true);
            // A sleepable body cannot be the predicted entity.
            Assert.Throws<InvalidOperationException>(() => w.SetPredictingEntity(sleepable));
        }

        // Grid cells are 10 wide. The target sits just inside the cell right of or above (0,0), where the predicted
        // body arrives by the prediction buffer or by its velocity; the next prediction pushes it out of the target.
        [Fact]
        public void Prediction_CollidesWithBodiesInTheGridCellsItMovesInto()
        {
            // A fresh world for each case: a static target, and a body that moves by step on each
            // prediction, optionally teleported first through the prediction buffer.
            float2 Predicted(float2 start, float2 step, float2 target, float2? teleport)
            {
                using var w = NewWorld();
                Static(w, target);
                var e = Body(w, start);
                w.SetVelocity(e, step / w.fixedDeltaTime);
                w.SetPredictingEntity(e);
                w.StoreState();
                if (teleport is float2 position)
                    w.GetPhysicsCommandBuffer(true, false).EnqueueSetPosition(e, position, 0);
                w.Predict();
                w.Predict();
                return w.GetPosition(e);
            }

            // no cell left of (0,0), then none below it
            Assert.True(Predicted(new float2(-50f, 5f), float2.zero, new float2(10.6f, 5f), new float2(9.8f, 5f)).x < 9.79f);
            // The same case turned by 90 degrees: from far below, teleported to y 9.8 beside a
            // target in the cell above.
            Assert.True(Predicted(new float2(5f, -50f), float2.zero, new float2(5f, 10.6f), new float2(5f, 9.8f)).y < 9.79f);
            // the cells are those of the position after the step
            Assert.True(Predicted(new float2(8f, 5f), new float2(1.8f, 0f), new float2(10.6f, 5f), null).x < 10f);
        }

        // ---- sync jobs ----

        struct SyncRecorder : IJobForPhysicsSync
        {
            /// <summary>
            /// NativeList copies share storage, so the job struct read back after Complete sees
            /// what the scheduled copy added.
            /// </summary>
            public NativeList<PhysicsEntity> entities;
            public NativeList<float2> positions;

            /// <summary>
            /// The index is not used. Only the entity and the position the scheduler passes in are
            /// recorded.
            /// </summary>
            public void ExecuteSync(PhysicsEntity entity, float2 position, int index)
            {
                entities.Add(entity);
                positions.Add(position);
            }
        }

        [Fact]
        public void SyncScheduler_VisitsMovedBodiesWithTheirNewPositions()
        {
            using var w = NewWorld();
            var e = Body(w, float2.zero);
            w.SetVelocity(e, new float2(1f, 0f));
            w.Update();

            var job = new SyncRecorder
            {
                entities = new NativeList<PhysicsEntity>(Allocator.Persistent),
                positions = new NativeList<float2>(Allocator.Persistent)
            };
            // Completed before the lists are read.
            job.Schedule(w, default).Complete();

            int found = -1;
            // The whole list is searched rather than assuming an order or a count.
            for (int i = 0; i < job.entities.Length; i++) if (job.entities[i] == e) found = i;
            Assert.True(found >= 0);
            Assert.Equal(w.GetPosition(e), job.positions[found]);
            // The velocity of 1 along x moved the body right during the Update before the job ran.
            Assert.True(job.positions[found].x > 0f);
            job.entities.Dispose();
            job.positions.Dispose();
        }

        // ---- contacts jobs ----

        struct ContactRecorder : IJobForEntityPhysicsContacts, IJobForTileMapPhysicsContacts
        {
            public NativeList<int2> pairs; // entity indices, smaller first
            public NativeList<int2> cells;

            /// <summary>
            /// The pair is ordered by index so the result does not depend on which entity the
            /// contact lists first.
            /// </summary>
            public void Execute(GameEntityContact c, int index) =>
                pairs.Add(new int2(Math.Min(c.entity1.index, c.entity2.index), Math.Max(c.entity1.index, c.entity2.index)));

            public void Execute(GameTileMapContact c, int index) => cells.Add(c.cell);

            public static ContactRecorder New() => new ContactRecorder
            {
                pairs = new NativeList<int2>(Allocator.Persistent), cells = new NativeList<int2>(Allocator.Persistent)
            };

            public void Dispose() { pairs.Dispose(); cells.Dispose(); }
        }

        [Fact]
        public void ContactsScheduler_AllThreeWays_SeeThisStepsContacts()
        {
            using var w = NewWorld();
            // Two circles of diameter 1, 0.5 apart, overlap by 0.5 and form the one entity
            // contact.
            var a = Body(w, new float2(20f, 20f));
            var b = Body(w, new float2(20.5f, 20f));
            // A third body at the centre of cell (0,0), made solid next, gives the one tile
            // contact.
            Body(w, w.LocalToWorld(w.CellToLocal(new int2(0, 0))));
            w.SetTileCollision(new int2(0, 0), 0, true);
            w.Update();

            var pair = new int2(Math.Min(a.index, b.index), Math.Max(a.index, b.index));
            // The three ways of scheduling must report the same single pair and single cell.
            for (int way = 0; way < 3; way++)
            {
                var job = ContactRecorder.New();
                if (way == 0) job.Schedule(w, default).Complete();
                else if (way == 1) job.ScheduleSingle(w, default).Complete();
                else
                {
                    // The job data is taken from the recorder, so the lists it fills are the
                    // recorder's own.
                    job.GetSingleJobData(w, out var entityData, out var tileData);
                    PhysicsContactsScheduler.ScheduleSingleFast<ContactRecorder>(entityData, tileData, w, default).Complete();
                }
                Assert.Equal(1, job.pairs.Length);
                Assert.Equal(pair, job.pairs[0]);
                Assert.Equal(1, job.cells.Length);
                Assert.Equal(new int2(0, 0), job.cells[0]);
                job.Dispose();
            }

            // the next step's contacts replace these
            w.SetPosition(b, new float2(40f, 40f));
            // The tile is cleared and b is moved away, so the next step has no contacts. Empty
            // lists show that the previous step's contacts are not kept.
            w.SetTileCollision(new int2(0, 0), 0, false);
            w.Update();
            var after = ContactRecorder.New();
            after.Schedule(w, default).Complete();
            Assert.Equal(0, after.pairs.Length);
            Assert.Equal(0, after.cells.Length);
            after.Dispose();
        }
    }
}
