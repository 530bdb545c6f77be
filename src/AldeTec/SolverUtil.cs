/*
 * Resolves contacts with a sequential impulse solver working in two separate passes.
 * HandleVelocityIterations first builds per-contact data in scratch lists, then repeatedly adjusts
 * body velocities with clamped normal and friction impulses. HandlePositionIterations then pushes
 * overlapping bodies apart directly. Entity contacts affect two bodies, while tile-map contacts
 * affect one body against a fixed tile map with zero velocity. Bodies are read and written only
 * through the IBodyGetterSetter passed in, and accumulated impulses are stored back into the
 * contact lists.
 */
using System.Runtime.CompilerServices;
using AldeTec.Collision;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;

namespace AldeTec
{
    internal static class SolverUtil
    {
        /// <summary>
        /// Per-contact values computed once per step and indexed in parallel with the contact list
        /// they were built from.
        /// </summary>
        private struct PreStepData
        {
            public float combinedInvMass;
            public float bias;
            public float friction;
        }

        /// <summary>
        /// Penetration up to this depth produces no velocity bias.
        /// </summary>
        private const float ALLOWED_PENETRATION = 0.01f;
        private const float BIAS_FACTOR = 0.2f;
        private const float BAUMGARTE_ENTITY = 0.2f;
        private const float BAUMGARTE_TILE = 0.3f;
        private const float MAX_LINEAR_CORRECTION = 0.4f;

        /// <summary>
        /// Pre-step data must be built before iterating, because it also applies the stored
        /// impulses; with zero iterations only that warm start is applied. Each iteration handles
        /// entity contacts before tile-map contacts. The scratch lists use temporary allocation and
        /// are disposed before returning.
        /// </summary>
        public static void HandleVelocityIterations<T>(NativeList<EntityContact> entityContacts,
            NativeList<TileMapContact> tileMapContacts, int iterations, float fixedDeltaTime,
            float tileMapFriction, T bodyGetterSetter)
            where T : struct, IBodyGetterSetter
        {
            var entityDatas = new NativeList<PreStepData>(Allocator.Temp);
            var tileMapDatas = new NativeList<PreStepData>(Allocator.Temp);
            GenerateEntityPreStepData(entityContacts, entityDatas, fixedDeltaTime, bodyGetterSetter);
            GenerateTileMapPreStepData(tileMapContacts, tileMapDatas, fixedDeltaTime, tileMapFriction,
                bodyGetterSetter);

            for (var i = 0; i < iterations; i++)
            {
                VelocityIterationHandleEntities(entityContacts, entityDatas, bodyGetterSetter);
                VelocityIterationHandleTileMaps(tileMapContacts, tileMapDatas, bodyGetterSetter);
            }

            entityDatas.Dispose();
            tileMapDatas.Dispose();
        }

        /// <summary>
        /// Separate from the velocity pass and repeats the same entity-then-tile order; empty lists
        /// or zero iterations change nothing.
        /// </summary>
        public static void HandlePositionIterations<T>(NativeList<EntityContact> entityContacts,
            NativeList<TileMapContact> tileMapContacts,
            int iterations, T bodyGetterSetter)
            where T : struct, IBodyGetterSetter
        {
            for (int i = 0; i < iterations; i++)
            {
                PositionIterationHandleEntities(entityContacts, bodyGetterSetter);
                PositionIterationHandleTileMaps(tileMapContacts, bodyGetterSetter);
            }
        }

        /// <summary>
        /// Resizes the data list to match the contacts one-to-one, records each body's current
        /// velocity into the contact, and computes its constant terms.
        /// </summary>
        private static void GenerateEntityPreStepData<T>(NativeList<EntityContact> entityContacts,
            NativeList<PreStepData> entityDatas, float fixedDeltaTime, T bodyGetterSetter)
            where T : struct, IBodyGetterSetter
        {
            var num = entityContacts.Length;
            entityDatas.ResizeUninitialized(num);
            for (int i = 0; i < num; i++)
            {
                var contact = entityContacts[i];
                var body1 = bodyGetterSetter.GetRigidbody(contact.entity1);
                var body2 = bodyGetterSetter.GetRigidbody(contact.entity2);
                contact.entity1Velocity = body1.velocity;
                contact.entity2Velocity = body2.velocity;
                var data = entityDatas[i];
                // Effective mass along the normal: two bodies with inverse mass 1 and 0.5 give 1 /
                // 1.5 ≈ 0.667.
                data.combinedInvMass = 1 / (body1.invMass + body2.invMass);
                // Only penetration beyond the allowed depth adds bias: with separation -0.05 and a
                // step of 0.02, min(0, -0.04) = -0.04 and bias = -0.2 × 0.02 × -0.04 = 0.00016;
                // any separation above -0.01 gives zero.
                data.bias = -BIAS_FACTOR * fixedDeltaTime *
                            math.min(0f, contact.separation + ALLOWED_PENETRATION);
                // The geometric mean of the two friction values, so 0.4 and 0.9 combine to 0.6,
                // and a zero on either side removes friction.
                data.friction = math.sqrt(body1.friction * body2.friction);

                // Normal rotated a quarter turn clockwise, so a normal of (0, 1) gives a tangent
                // of (1, 0).
                var tangent = new float2(contact.normal.y, -contact.normal.x);
                // Re-applies the impulses the contact already carries, with body1 pushed against
                // the normal and body2 along it, matching the signs used in the iterations.
                var totalImpulse = contact.accumulatedNormalImpulse * contact.normal +
                                   contact.accumulatedTangentImpulse * tangent;
                body1.velocity -= body1.invMass * totalImpulse;
                body2.velocity += body2.invMass * totalImpulse;
                bodyGetterSetter.SetRigidbody(contact.entity1, body1);
                bodyGetterSetter.SetRigidbody(contact.entity2, body2);

                entityDatas[i] = data;
                entityContacts[i] = contact;
            }
        }

        /// <summary>
        /// Same as the entity version with the tile map treated as an immovable second body, so
        /// only the body's inverse mass counts and friction combines with tileMapFriction.
        /// </summary>
        private static void GenerateTileMapPreStepData<T>(NativeList<TileMapContact> tileMapContacts,
            NativeList<PreStepData> tileMapDatas, float fixedDeltaTime, float tileMapFriction, T bodyGetterSetter)
            where T : struct, IBodyGetterSetter
        {
            var num = tileMapContacts.Length;
            tileMapDatas.ResizeUninitialized(num);
            for (int i = 0; i < num; i++)
            {
                var contact = tileMapContacts[i];
                var body = bodyGetterSetter.GetRigidbody(contact.entity);
                // The tile map has zero velocity, so the relative velocity is just the negated
                // body velocity.
                contact.relativeVelocity = -body.velocity;
                var data = tileMapDatas[i];
                data.combinedInvMass = 1 / body.invMass;
                data.bias = -BIAS_FACTOR * fixedDeltaTime *
                            math.min(0f, contact.separation + ALLOWED_PENETRATION);
                data.friction = math.sqrt(body.friction * tileMapFriction);
                tileMapDatas[i] = data;
                tileMapContacts[i] = contact;

                var tangent = new float2(contact.normal.y, -contact.normal.x);
                var totalImpulse = contact.accumulatedNormalImpulse * contact.normal +
                                   contact.accumulatedTangentImpulse * tangent;
                body.velocity -= body.invMass * totalImpulse;
                bodyGetterSetter.SetRigidbody(contact.entity, body);
            }
        }

        /// <summary>
        /// Solves the normal impulse first, then friction using the updated velocities, and writes
        /// both bodies and the contact back after each contact so later contacts see the changes.
        /// </summary>
        private static void VelocityIterationHandleEntities<T>(NativeList<EntityContact> entityContacts,
            NativeList<PreStepData> entityDatas, T bodyGetterSetter)
            where T : struct, IBodyGetterSetter
        {
            var num = entityContacts.Length;
            for (int i = 0; i < num; i++)
            {
                var contact = entityContacts[i];
                var data = entityDatas[i];
                var body1 = bodyGetterSetter.GetRigidbody(contact.entity1);
                var body2 = bodyGetterSetter.GetRigidbody(contact.entity2);

                //Normal Impulse
                var separationVelocity = math.dot(body2.velocity - body1.velocity, contact.normal);
                var normalImpulse = data.combinedInvMass * (-separationVelocity + data.bias);
                var prev = contact.accumulatedNormalImpulse;
                // The accumulated normal impulse never goes below zero, so contacts only push;
                // only the change is applied, e.g. prev 0.3 plus -0.5 clamps to 0 and applies
                // -0.3.
                contact.accumulatedNormalImpulse = math.max(prev + normalImpulse, 0);
                normalImpulse = contact.accumulatedNormalImpulse - prev;
                var totalImpulse = normalImpulse * contact.normal;
                body1.velocity -= body1.invMass * totalImpulse;
                body2.velocity += body2.invMass * totalImpulse;

                //Tangent impulse
                var relativeVelocity = body2.velocity - body1.velocity;
                var tangent = new float2(contact.normal.y, -contact.normal.x);
                var vt = math.dot(relativeVelocity, tangent);
                var lambda = data.combinedInvMass * (-vt);
                // Friction is bounded by the accumulated normal impulse, so a contact with no
                // normal push gets no friction impulse.
                var maxFriction = data.friction * contact.accumulatedNormalImpulse;
                var prev2 = contact.accumulatedTangentImpulse;
                contact.accumulatedTangentImpulse = math.clamp(prev2 + lambda, -maxFriction, maxFriction);
                lambda = contact.accumulatedTangentImpulse - prev2;
                totalImpulse = lambda * tangent;
                body1.velocity -= body1.invMass * totalImpulse;
                body2.velocity += body2.invMass * totalImpulse;


                bodyGetterSetter.SetRigidbody(contact.entity1, body1);
                bodyGetterSetter.SetRigidbody(contact.entity2, body2);
                entityContacts[i] = contact;
            }
        }

        /// <summary>
        /// Mirrors the entity pass with the body in the body1 role against the static tile map.
        /// </summary>
        private static void VelocityIterationHandleTileMaps<T>(NativeList<TileMapContact> tileMapContacts,
            NativeList<PreStepData> tileMapDatas, T bodyGetterSetter) where T : struct, IBodyGetterSetter
        {
            var num = tileMapContacts.Length;
            for (int i = 0; i < num; i++)
            {
                var contact = tileMapContacts[i];
                var data = tileMapDatas[i];
                var body = bodyGetterSetter.GetRigidbody(contact.entity);

                // With the tile at rest, v2 - v1 becomes -body.velocity.
                var separationVelocity = math.dot(-body.velocity, contact.normal);
                var normalImpulse = data.combinedInvMass * (-separationVelocity + data.bias);
                var prev = contact.accumulatedNormalImpulse;
                contact.accumulatedNormalImpulse = math.max(prev + normalImpulse, 0);
                normalImpulse = contact.accumulatedNormalImpulse - prev;
                var totalImpulse = normalImpulse * contact.normal;
                body.velocity -= body.invMass * totalImpulse;

                //Tangent impulse
                var relativeVelocity = -body.velocity;
                var tangent = new float2(contact.normal.y, -contact.normal.x);
                var vt = math.dot(relativeVelocity, tangent);
                var lambda = data.combinedInvMass * (-vt);
                var maxFriction = data.friction * contact.accumulatedNormalImpulse;
                var prev2 = contact.accumulatedTangentImpulse;
                contact.accumulatedTangentImpulse = math.clamp(prev2 + lambda, -maxFriction, maxFriction);
                lambda = contact.accumulatedTangentImpulse - prev2;
                totalImpulse = lambda * tangent;
                body.velocity -= body.invMass * totalImpulse;

                bodyGetterSetter.SetRigidbody(contact.entity, body);
                tileMapContacts[i] = contact;
            }
        }

        /// <summary>
        /// Separation is read but never updated here, so every iteration computes the same
        /// correction from it.
        /// </summary>
        private static void PositionIterationHandleEntities<T>(NativeList<EntityContact> entityContacts, T bodyGetterSetter) where T : struct, IBodyGetterSetter
        {
            var num = entityContacts.Length;
            for (int i = 0; i < num; i++)
            {
                var contact = entityContacts[i];
                // Only overlap beyond the slop moves bodies, clamped to at most 0.4: if separation
                // + LINEAR_SLOP = -0.5, correction = 0.2 × -0.5 = -0.1, and with both inverse
                // masses 1, lambda = 0.1 / 2 = 0.05, so each body moves 0.05 apart along the
                // normal.
                var correction = math.clamp(BAUMGARTE_ENTITY * (contact.separation + PhysGlobal.LINEAR_SLOP),
                    -MAX_LINEAR_CORRECTION, 0);
                var body1 = bodyGetterSetter.GetRigidbody(contact.entity1);
                var body2 = bodyGetterSetter.GetRigidbody(contact.entity2);
                var invMass = body1.invMass + body2.invMass;
                // Two bodies with zero inverse mass get no correction instead of a division by
                // zero.
                var lambda = invMass > 0 ? (-correction / invMass) : 0;
                var total = lambda * contact.normal;
                body1.position -= body1.invMass * total;
                body2.position += body2.invMass * total;

                bodyGetterSetter.SetRigidbody(contact.entity1, body1);
                bodyGetterSetter.SetRigidbody(contact.entity2, body2);
            }
        }

        /// <summary>
        /// Uses the larger tile factor and moves only the body, so with inverse mass 1 the whole
        /// correction moves the body against the normal.
        /// </summary>
        private static void PositionIterationHandleTileMaps<T>(NativeList<TileMapContact> tileMapContacts, T bodyGetterSetter) where T : struct, IBodyGetterSetter
        {
            var num = tileMapContacts.Length;
            for (int i = 0; i < num; i++)
            {
                var contact = tileMapContacts[i];
                var correction = math.clamp(BAUMGARTE_TILE * (contact.separation + PhysGlobal.LINEAR_SLOP),
                    -MAX_LINEAR_CORRECTION, 0);
                var body = bodyGetterSetter.GetRigidbody(contact.entity);
                var invMass = body.invMass;
                var lambda = invMass > 0 ? (-correction / invMass) : 0;
                var total = lambda * contact.normal;
                body.position -= body.invMass * total;
                bodyGetterSetter.SetRigidbody(contact.entity, body);
            }
        }
    }
}
