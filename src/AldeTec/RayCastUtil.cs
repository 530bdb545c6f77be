/*
 * Answers 2D physics queries (ray casts, circle casts, and point, circle and box overlaps) against
 * entities stored in a PartitionGrid, reading rigidbody, collider and trigger data through the
 * generic IRayCastQuery. Each public query first narrows candidates with the grid. Rays walk cells
 * in order from origin toward the target, area queries scan every cell of an axis-aligned
 * rectangle around the shape, and point queries read only the cell holding the point. Candidates
 * are filtered by the grid entry's layerMask and bounds, then per-shape helpers run exact tests
 * against the entity's collider and each trigger, each also checking its own layer. Single-result
 * variants return the first match found; the All variants keep one result per entity,
 * deduplicating across cells with a temporary hash map, and return lists the caller must dispose.
 */
using Unity.Mathematics;
using UnityEngine;
using GGUtil;
using GGECS;
using GGECS.Management;
using Unity.Collections;
using AldeTec.Misc;
using AldeTec.Collision;
using GGUtil.Math;
using GGUtil.Containers;

namespace AldeTec {
    /// <summary>
    /// Holds no fields; all state arrives through arguments, so calls share nothing but the grid
    /// and query the caller passes in.
    /// </summary>
    internal static class RayCastUtil {
        /// <summary>
        /// Returns the nearest hit inside the first grid cell along the ray that yields any hit, or
        /// RayCastHit.invalid. Cells are visited in ray order, so an earlier cell's hit wins over
        /// later cells, and within a cell GetClosestHit keeps the smallest distance. Direction is
        /// multiplied by distance as given, without normalising, to find the end point.
        /// </summary>
        public static RayCastHit RayCast<T>(T query, PartitionGrid grid, float2 origin, float2 direction, float distance, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) where T : struct, IRayCastQuery {
            // End point of the segment; e.g. origin (0,0), direction (1,0), distance 5 gives
            // target (5,0), whose cell ends the walk.
            float2 target = origin + direction * distance;

            // Start and end cells bound the walk; the loop runs until IsTilePassedOther reports
            // that currentCell has gone past targetCell along the ray's x and y signs.
            int2 targetCell = grid.ConvertPositionToCell(target);
            int2 currentCell = grid.ConvertPositionToCell(origin);
            // Slope and intercept describe the line y = slope*x + intercept through origin and
            // target, which GetNextTileInLine uses to step between cells. For origin (1,1) and
            // target (5,3): slope 0.5, intercept 0.5.
            float slope = (target.y - origin.y) / (target.x - origin.x);
            float intercept = origin.y - slope * origin.x;
            // Per-axis signs of the direction; both the stepping and the passed-target check use
            // them to know which way the ray travels on each axis.
            int xSign = MathUtil.SignI(direction.x);
            int ySign = MathUtil.SignI(direction.y);
            // One ray from origin is used in every cell, so all hit distances are measured from
            // origin, not from the cell edge.
            ray fullRay = new ray(origin, direction);

            while (!MathUtil.IsTilePassedOther(currentCell, targetCell, xSign, ySign)) {
                // Only cells for which TryGetEntitiesUnsafe yields a list are tested; others are
                // stepped over.
                if (grid.TryGetEntitiesUnsafe(currentCell, out UnsafeNativeList<PartitionGridEntity> entities)) {
                    // Returns as soon as a cell yields a hit, without visiting later cells.
                    RayCastHit closestHit = GetClosestHit(query, entities, fullRay, distance, layerMask);
                    if (closestHit.DidHit())
                        return closestHit;
                }

                // Moves to the next cell the line enters, computed from origin, slope, intercept
                // and cellSize.
                currentCell = MathUtil.GetNextTileInLine(origin, currentCell, xSign, ySign, slope, intercept, grid.cellSize);
            }

            // Reached only when no cell up to the target produced a hit.
            return RayCastHit.invalid;
        }

        /// <summary>
        /// Collects at most one hit per entity, the nearest among its collider and triggers, from
        /// every cell the ray crosses up to the target. Hits are appended in cell-visit order and
        /// entity-list order; nothing sorts them by distance. The list uses the caller's allocator
        /// and the caller must dispose it.
        /// </summary>
        public static NativeList<RayCastHit> RayCastAll<T>(T query, PartitionGrid grid, float2 origin, float2 direction, float distance, Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) where T : struct, IRayCastQuery {
            NativeList<RayCastHit> hits = new(allocator);
            // Map of entities already handled, shared by every AddAllHits call so an entity listed
            // in several cells is tested and added once; only keys matter, the byte value is
            // unused. 128 is the initial capacity.
            NativeHashMap<ECSEntity, byte> entitiesSeen = new(128, Allocator.Temp);

            float2 target = origin + direction * distance;

            int2 targetCell = grid.ConvertPositionToCell(target);
            int2 currentCell = grid.ConvertPositionToCell(origin);
            float slope = (target.y - origin.y) / (target.x - origin.x);
            float intercept = origin.y - slope * origin.x;
            int xSign = MathUtil.SignI(direction.x);
            int ySign = MathUtil.SignI(direction.y);
            ray fullRay = new ray(origin, direction);

            while (!MathUtil.IsTilePassedOther(currentCell, targetCell, xSign, ySign)) {
                if (grid.TryGetEntitiesUnsafe(currentCell, out UnsafeNativeList<PartitionGridEntity> entities)) {
                    // Unlike RayCast there is no early exit: every cell up to the target is
                    // searched.
                    AddAllHits(query, entities, hits, entitiesSeen, fullRay, distance, layerMask);
                }

                currentCell = MathUtil.GetNextTileInLine(origin, currentCell, xSign, ySign, slope, intercept, grid.cellSize);
            }

            // Only the temp map is released here; hits is handed to the caller.
            entitiesSeen.Dispose();
            return hits;
        }

        /// <summary>
        /// Returns the first entity, in the order of the point's cell list, whose collider or any
        /// trigger contains the point, or PhysicsEntity.invalid. Only the single cell holding the
        /// point is read, so no cell loop or seen-map is needed.
        /// </summary>
        public static PhysicsEntity OverlapPoint<T>(T query, PartitionGrid grid, float2 point, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) where T : struct, IRayCastQuery {
            // This TryGetEntitiesUnsafe overload takes a world position rather than a cell
            // coordinate.
            if (grid.TryGetEntitiesUnsafe(point, out UnsafeNativeList<PartitionGridEntity> entities)) {
                int length = entities.Length;
                for (int i = 0; i < length; i++) {
                    PartitionGridEntity partitionEntity = entities[i];

                    ECSEntity entity = partitionEntity.entity;
                    bounds bounds = partitionEntity.bounds;
                    // Cheap rejects come first: the entry's layerMask must share a bit with the
                    // query mask and its stored bounds must contain the point; only then are
                    // components read. E.g. query mask 0b0101 passes an entry with 0b0100 and
                    // rejects one with 0b0010.
                    if ((layerMask & partitionEntity.layerMask) != 0 && bounds.Contains(point)) {
                        // The rigidbody supplies the position every shape test is centred on.
                        RigidbodyComp body = query.GetRigidbodyComp(entity);
                        // The main collider is tried before triggers; a collider match returns at
                        // once.
                        if (query.HasColliderComp(entity)) {
                            ColliderComp col = query.GetColliderComp(entity);
                            if (OverlapPointWithCollider(body, col, point, layerMask))
                                return new PhysicsEntity(entity);
                        }
                        // Triggers are tried in list order; the first one containing the point
                        // ends the search.
                        if (query.HasTriggersComp(entity)) {
                            TriggersComp triggers = query.GetTriggersComp(entity);
                            int triggersCount = triggers.triggers.Count;
                            for (int j = 0; j < triggersCount; j++) {
                                if (OverlapPointWithCollider(body, triggers.triggers[j], point, layerMask))
                                    return new PhysicsEntity(entity);
                            }
                        }
                    }
                }
            }

            return PhysicsEntity.invalid;
        }
        /// <summary>
        /// Lists each entity in the point's cell whose collider or any trigger contains the point.
        /// didAdd keeps an entity to one entry even when the collider and several triggers match.
        /// No seen-map is used because a single cell holds no duplicates of the scan.
        /// </summary>
        public static NativeList<PhysicsEntity> OverlapPointAll<T>(T query, PartitionGrid grid, float2 point, Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) where T : struct, IRayCastQuery {
            NativeList<PhysicsEntity> hitEntities = new(allocator);

            if (grid.TryGetEntitiesUnsafe(point, out UnsafeNativeList<PartitionGridEntity> entities)) {
                int length = entities.Length;
                for (int i = 0; i < length; i++) {
                    PartitionGridEntity partitionEntity = entities[i];

                    ECSEntity entity = partitionEntity.entity;
                    bounds bounds = partitionEntity.bounds;
                    if ((layerMask & partitionEntity.layerMask) != 0 && bounds.Contains(point)) {
                        RigidbodyComp body = query.GetRigidbodyComp(entity);
                        bool didAdd = false;

                        if (query.HasColliderComp(entity)) {
                            ColliderComp col = query.GetColliderComp(entity);
                            if (OverlapPointWithCollider(body, col, point, layerMask)) {
                                PhysicsEntity hit = new(entity);
                                hitEntities.Add(ref hit);
                                didAdd = true;
                            }
                        }

                        // Triggers are skipped once the collider matched, and the loop condition
                        // stops at the first matching trigger.
                        if (!didAdd && query.HasTriggersComp(entity)) {
                            TriggersComp triggers = query.GetTriggersComp(entity);
                            int triggersCount = triggers.triggers.Count;
                            for (int j = 0; j < triggersCount && !didAdd; j++) {
                                if (OverlapPointWithCollider(body, triggers.triggers[j], point, layerMask)) {
                                    didAdd = true;
                                    PhysicsEntity hit = new(entity);
                                    hitEntities.Add(ref hit);
                                }
                            }
                        }
                    }
                }
            }

            return hitEntities;
        }

        /// <summary>
        /// Returns the first entity found overlapping the circle, or invalid. Cells are scanned
        /// with x outer and y inner from the minimum corner, so the result is the first match in
        /// scan order, not necessarily the nearest entity.
        /// </summary>
        public static PhysicsEntity OverlapCircle<T>(T query, PartitionGrid grid, float2 position, float radius, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) where T : struct, IRayCastQuery {
            // Axis-aligned square around the circle with side radius*2; e.g. position (5,5),
            // radius 1 gives min (4,4) and max (6,6). Its corner cells bound the scan and it also
            // prefilters entity bounds in OverlapCircleInCell.
            bounds area = new bounds(position, radius * 2f);

            int2 minCell = grid.ConvertPositionToCell(area.min);
            int2 maxCell = grid.ConvertPositionToCell(area.max);

            // Both loops are inclusive, so the cells holding min and max are scanned too.
            for (int x = minCell.x; x <= maxCell.x; x++) {
                for (int y = minCell.y; y <= maxCell.y; y++) {
                    int2 cell = new int2(x, y);
                    // Cells of the square the circle itself does not touch, such as corner cells,
                    // are skipped before any entity is read.
                    if (MathUtil.DoesAABBCircleOverlap(grid.GetCellBounds(cell), position, radius)) {
                        PhysicsEntity hit = OverlapCircleInCell(query, grid, position, radius, area, cell, layerMask);
                        if (hit.IsValid())
                            return hit;
                    }
                }
            }

            return PhysicsEntity.invalid;
        }
        /// <summary>
        /// Collects each entity whose collider or a trigger overlaps the circle, once per entity,
        /// in cell scan order. The returned list uses the caller's allocator and is the caller's to
        /// dispose.
        /// </summary>
        public static NativeList<PhysicsEntity> OverlapCircleAll<T>(T query, PartitionGrid grid, float2 position, float radius, Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) where T : struct, IRayCastQuery {
            // A radius of exactly zero becomes a point query, which reads a single cell.
            if (radius == 0f)
                return OverlapPointAll(query, grid, position, allocator, layerMask);

            NativeList<PhysicsEntity> hitEntities = new(allocator);
            // Seen-map shared across cells. OverlapCircleInCellAll marks an entity before testing
            // it; its filters and tests do not depend on the cell, so a rejected entity would be
            // rejected in every other cell as well.
            NativeHashMap<ECSEntity, byte> entitiesSeen = new(128, Allocator.Temp);
            
            bounds area = new bounds(position, radius * 2f);

            int2 minCell = grid.ConvertPositionToCell(area.min);
            int2 maxCell = grid.ConvertPositionToCell(area.max);

            for (int x = minCell.x; x <= maxCell.x; x++) {
                for (int y = minCell.y; y <= maxCell.y; y++) {
                    int2 cell = new int2(x, y);

                    if (MathUtil.DoesAABBCircleOverlap(grid.GetCellBounds(cell), position, radius)) {
                        OverlapCircleInCellAll(query, grid, position, radius, area, cell, hitEntities, layerMask, entitiesSeen);
                    }
                }
            }

            // Only the temp map is disposed; hitEntities goes to the caller.
            entitiesSeen.Dispose();
            return hitEntities;
        }

        /// <summary>
        /// Degree overload: the angle is negated before spinor.FromDegrees, so the spinor overload
        /// receives the spinor for -angleDegrees.
        /// </summary>
        public static PhysicsEntity OverlapBox<T>(T query, PartitionGrid grid, float2 center, float2 size, float angleDegrees, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) where T : struct, IRayCastQuery {
            return OverlapBox(query, grid, center, size, spinor.FromDegrees(-angleDegrees), layerMask);
        }
        /// <summary>
        /// Returns the first entity, in cell scan order, whose collider or a trigger overlaps the
        /// rotated box, or invalid. Corners and normals are computed once and reused for every cell
        /// test.
        /// </summary>
        public static PhysicsEntity OverlapBox<T>(T query, PartitionGrid grid, float2 center, float2 size, spinor rotation, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) where T : struct, IRayCastQuery {
            CornersNormals cornersNormals = MathUtil.GetBoxCornersAndNormals(center, size, rotation);
            // Starting from a zero-size bounds at center and encapsulating the four corners yields
            // the axis-aligned rectangle around the rotated box. E.g. size (2,2) turned 45 degrees
            // puts the corners about 1.41 from center on the axes, so the rectangle is about 2.83
            // wide.
            bounds area = new bounds(center, float2.zero);
            area.Encapsulate(cornersNormals.corners.corner1);
            area.Encapsulate(cornersNormals.corners.corner2);
            area.Encapsulate(cornersNormals.corners.corner3);
            area.Encapsulate(cornersNormals.corners.corner4);

            // Inclusive cell range covering that rectangle.
            int2 minCell = grid.ConvertPositionToCell(area.min);
            int2 maxCell = grid.ConvertPositionToCell(area.max);

            for (int x = minCell.x; x <= maxCell.x; x++) {
                for (int y = minCell.y; y <= maxCell.y; y++) {
                    int2 cell = new int2(x, y);
                    // Cells of the rectangle that the rotated box does not reach are skipped; the
                    // two out values are discarded.
                    if (MathUtil.DoesAABBBoxOverlap(grid.GetCellBounds(cell), cornersNormals, out _, out _)) {
                        PhysicsEntity hit = OverlapBoxInCell(query, grid, center, size, rotation, area, cell, layerMask);
                        if (hit.IsValid())
                            return hit;
                    }
                }
            }

            return PhysicsEntity.invalid;
        }
        /// <summary>
        /// Degree overload with the same angle negation as OverlapBox.
        /// </summary>
        public static NativeList<PhysicsEntity> OverlapBoxAll<T>(T query, PartitionGrid grid, float2 center, float2 size, float angleDegrees, Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) where T : struct, IRayCastQuery {
            return OverlapBoxAll(query, grid, center, size, spinor.FromDegrees(-angleDegrees), allocator, layerMask);
        }
        /// <summary>
        /// Collects each entity overlapping the rotated box once, using a seen-map shared across
        /// cells; the caller owns and disposes the returned list.
        /// </summary>
        public static NativeList<PhysicsEntity> OverlapBoxAll<T>(T query, PartitionGrid grid, float2 center, float2 size, spinor rotation, Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) where T : struct, IRayCastQuery {
            NativeList<PhysicsEntity> hitEntities = new(allocator);
            NativeHashMap<ECSEntity, byte> entitiesSeen = new(128, Allocator.Temp);

            CornersNormals cornersNormals = MathUtil.GetBoxCornersAndNormals(center, size, rotation);
            bounds area = new bounds(center, float2.zero);
            area.Encapsulate(cornersNormals.corners.corner1);
            area.Encapsulate(cornersNormals.corners.corner2);
            area.Encapsulate(cornersNormals.corners.corner3);
            area.Encapsulate(cornersNormals.corners.corner4);

            int2 minCell = grid.ConvertPositionToCell(area.min);
            int2 maxCell = grid.ConvertPositionToCell(area.max);

            for (int x = minCell.x; x <= maxCell.x; x++) {
                for (int y = minCell.y; y <= maxCell.y; y++) {
                    int2 cell = new int2(x, y);

                    if (MathUtil.DoesAABBBoxOverlap(grid.GetCellBounds(cell), cornersNormals, out _, out _)) {
                        OverlapBoxInCellAll(query, grid, center, size, rotation, area, cell, hitEntities, layerMask, entitiesSeen);
                    }
                }
            }

            entitiesSeen.Dispose();
            return hitEntities;
        }

        /// <summary>
        /// Returns the nearest swept-circle hit by running CircleCastAll into a temp list and
        /// keeping the smallest distance; on equal distances the earlier entry stays.
        /// </summary>
        public static RayCastHit CircleCast<T>(T query, PartitionGrid grid, float2 origin, float radius, float2 direction, float distance, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) where T : struct, IRayCastQuery {
            NativeList<RayCastHit> hits = CircleCastAll(query, grid, origin, radius, direction, distance, Allocator.Temp, layerMask);
            int length = hits.Length;
            // The start value is invalid with distance forced to float.MaxValue, so any real hit
            // replaces it; when the list is empty this value is returned as it is, carrying
            // MaxValue as its distance.
            RayCastHit closestHit = RayCastHit.invalid;
            closestHit.distance = float.MaxValue;
            for (int i = 0; i < length; i++) {
                RayCastHit hit = hits[i];
                if (hit.distance < closestHit.distance) {
                    closestHit = hit;
                }
            }

            // The temp list from CircleCastAll is freed before returning.
            hits.Dispose();
            return closestHit;
        }
        /// <summary>
        /// Sweeps a circle of the given radius along the ray and returns one hit per entity, the
        /// nearest among its collider and triggers. A radius of zero or less falls back to
        /// RayCastAll. Candidates come from one box overlap covering the whole sweep, and each is
        /// then tested exactly by GetCircleCastHitCollider. The caller disposes the result.
        /// </summary>
        public static NativeList<RayCastHit> CircleCastAll<T>(T query, PartitionGrid grid,float2 origin, float radius, float2 direction, float distance, Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) where T : struct, IRayCastQuery {
            if (radius <= 0f) {
                return RayCastAll(query, grid, origin, direction, distance, allocator, layerMask);
            }

            // The sweep box spans the path plus the radius at both ends. E.g. origin (0,0),
            // direction (1,0), distance 10, radius 1: centre (5,0), size (12,2), covering x from
            // -1 to 11 and y from -1 to 1. The length lies on the box's own x axis, and
            // boxRotation is built from direction and MathUtil.RIGHT to orient it.
            float2 boxCenter = origin + direction * (distance / 2f);
            float2 boxSize = new float2((radius * 2) + distance, radius * 2);
            spinor boxRotation = spinor.FromVectors(direction, MathUtil.RIGHT).inverse;
            // This only gathers candidates: an entity touching the box's corners beyond the
            // circle's rounded start and end can be listed here and then rejected by the exact
            // test.
            NativeList<PhysicsEntity> maybeHitEntities = OverlapBoxAll(query, grid, boxCenter, boxSize, boxRotation, Allocator.Temp, layerMask);

            int length = maybeHitEntities.Length;
            // Capacity preset to the candidate count, the most entries the loop can add.
            NativeList<RayCastHit> hits = new(length, allocator);

            for (int i = 0; i < length; i++) {
                ECSEntity entity = maybeHitEntities[i].ecsEntity;
                RigidbodyComp body = query.GetRigidbodyComp(entity);

                // Per-entity best hit: distance starts at float.MaxValue so a trigger hit can
                // replace it, while the collider result below is assigned directly.
                RayCastHit closestHit = default; closestHit.distance = float.MaxValue;

                if (query.HasColliderComp(entity)) {
                    ColliderComp col = query.GetColliderComp(entity);
                    // The per-shape layer check is made here because GetCircleCastHitCollider
                    // takes no mask.
                    if (PhysicsUtil.CheckLayer(col.layer, layerMask)) {
                        closestHit = GetCircleCastHitCollider(origin, radius, direction, distance, entity, col, body);
                    }
                }
                if (query.HasTriggersComp(entity)) {
                    TriggersComp triggers = query.GetTriggersComp(entity);
                    int triggersLength = triggers.triggers.Count;
                    for (int j = 0; j < triggersLength; j++) {
                        ColliderComp trigger = triggers.triggers[j];
                        if (PhysicsUtil.CheckLayer(trigger.layer, layerMask)) {
                            RayCastHit triggerHit = GetCircleCastHitCollider(origin, radius, direction, distance, entity, trigger, body);
                            // A trigger replaces the current best only when it hit and is strictly
                            // nearer.
                            if (triggerHit.DidHit() && triggerHit.distance < closestHit.distance)
                                closestHit = triggerHit;
                        }
                    }
                }

                // Only results whose entity was set by a successful test are kept; entities whose
                // tests all missed add nothing.
                if (closestHit.entity.IsValid()) {
                    hits.Add(ref closestHit);
                }
            }

            maybeHitEntities.Dispose();
            return hits;
        }
        /// <summary>
        /// Exact swept-circle test against one shape: the moving circle's centre is traced as a ray
        /// against the collider grown by radius. distance is how far the centre travels; point
        /// first holds the centre at contact and is moved onto the collider surface at the end. A
        /// miss keeps the default entity and distance float.MaxValue.
        /// </summary>
        private static RayCastHit GetCircleCastHitCollider(float2 origin, float radius, float2 direction, float distance, ECSEntity entity, ColliderComp col, RigidbodyComp body) {
            RayCastHit cast = default; cast.distance = float.MaxValue;
            ray ray = new ray(origin, direction);
            if (col.type == ColliderType.Circle) {
                // Circle against circle reduces to a ray against one circle of the summed radius;
                // e.g. collider radius 0.5 and cast radius 0.25 give a 0.75 circle around
                // body.position.
                if (MathUtil.RayCircleIntersection(ray, distance, body.position, col.GetCircleRadius() + radius, out float hitDistance)) {
                    cast.entity = new PhysicsEntity(entity);
                    cast.distance = hitDistance;
                    cast.point = ray.origin + ray.direction * hitDistance;
                    // The normal points from the collider centre to the moving circle's centre at
                    // contact.
                    cast.normal = math.normalize(cast.point - body.position);
                }
            } else if (col.type == ColliderType.Box) {
                // If the circle already overlaps the box at origin the hit is immediate: distance
                // 0, point origin, and the normal is the negated one from the separation test.
                if (SeparationUtil.GetCircleBoxNormalSeparation(origin, radius, body.position, col.size, col.rotation, out float2 normal, out float separation)) {
                    cast.entity = new PhysicsEntity(entity);
                    cast.distance = 0f;
                    cast.point = origin;
                    cast.normal = -normal;
                } else {
                    // Works in the box's local frame by subtracting body.position and undoing
                    // col.rotation. Rotation keeps lengths, so distances found locally equal world
                    // distances, which is why world points are rebuilt from the world ray with the
                    // same distance.
                    spinor invRot = col.rotation.inverse;
                    ray localRay = new ray();
                    localRay.origin = invRot * (ray.origin - body.position);
                    localRay.direction = invRot * ray.direction;
                    // Local corners of the unexpanded box, centred at zero.
                    float2 extents = col.size / 2f;
                    float2 bottomLeft = new float2(-extents.x, -extents.y), topLeft = new float2(-extents.x, extents.y), topRight = new float2(extents.x, extents.y), bottomRight = new float2(extents.x, -extents.y);

                    // Check each side with a line first (quick and easy)
                    if (localRay.origin.x < bottomLeft.x - radius) {
                        // Left face pushed out by radius, tried only when the local origin lies
                        // left of it. E.g. size (2,2), radius 0.5: the line runs from (-1.5,-1) to
                        // (-1.5,1), the same length as the face, so paths past its ends fall to
                        // the corner tests below.
                        float2 lineStart = bottomLeft + new float2(-radius, 0);
                        float2 lineEnd = topLeft + new float2(-radius, 0);
                        if (MathUtil.RayLineIntersection(localRay, distance, lineStart, lineEnd, out float lineHitDist)) {
                            cast.entity = new PhysicsEntity(entity);
                            cast.distance = lineHitDist;
                            cast.point = ray.origin + ray.direction * lineHitDist;
                            cast.normal = col.rotation * MathUtil.LEFT;
                        }
                    } else if (localRay.origin.x > bottomRight.x + radius) {
                        // Right face pushed out by radius, for origins right of it.
                        float2 lineStart = bottomRight + new float2(radius, 0);
                        float2 lineEnd = topRight + new float2(radius, 0);
                        if (MathUtil.RayLineIntersection(localRay, distance, lineStart, lineEnd, out float lineHitDist)) {
                            cast.entity = new PhysicsEntity(entity);
                            cast.distance = lineHitDist;
                            cast.point = ray.origin + ray.direction * lineHitDist;
                            cast.normal = col.rotation * MathUtil.RIGHT;
                        }
                    }
                    // Top and bottom faces are tried only if no side face hit, since an origin off
                    // a corner can be outside both an x face and a y face.
                    if (!cast.DidHit()) {
                        if (localRay.origin.y < bottomLeft.y - radius) {
                            // Bottom face offset down by radius, spanning the box width.
                            float2 lineStart = bottomLeft + new float2(0, -radius);
                            float2 lineEnd = bottomRight + new float2(0, -radius);
                            if (MathUtil.RayLineIntersection(localRay, distance, lineStart, lineEnd, out float lineHitDist)) {
                                cast.entity = new PhysicsEntity(entity);
                                cast.distance = lineHitDist;
                                cast.point = ray.origin + ray.direction * lineHitDist;
                                cast.normal = col.rotation * MathUtil.DOWN;
                            }
                        } else if (localRay.origin.y > topLeft.y + radius) {
                            // Top face offset up by radius.
                            float2 lineStart = topLeft + new float2(0, radius);
                            float2 lineEnd = topRight + new float2(0, radius);
                            if (MathUtil.RayLineIntersection(localRay, distance, lineStart, lineEnd, out float lineHitDist)) {
                                cast.entity = new PhysicsEntity(entity);
                                cast.distance = lineHitDist;
                                cast.point = ray.origin + ray.direction * lineHitDist;
                                cast.normal = col.rotation * MathUtil.UP;
                            }
                        }

                        // With no face hit the path may pass a corner, where the grown box is
                        // rounded: a circle of radius around each box corner.
                        if (!cast.DidHit()) {
                            // Each box corner shifted by radius times the matching diagonal
                            // constant; these mark where the corner regions begin.
                            float2 bottomLeftCorner = bottomLeft + (MathUtil.DOWN_LEFT * radius), topLeftCorner = topLeft + (MathUtil.UP_LEFT * radius), topRightCorner = topRight + (MathUtil.UP_RIGHT * radius), bottomRightCorner = bottomRight + (MathUtil.DOWN_RIGHT * radius);
                            // The dot product is positive when the local origin lies beyond the
                            // shifted corner along that diagonal, choosing which corner circle to
                            // test. Bottom-left and top-right are checked first, then top-left and
                            // bottom-right if there is still no hit.
                            if (math.dot(MathUtil.DOWN_LEFT, localRay.origin - bottomLeftCorner) > 0f) {
                                if (MathUtil.RayCircleIntersection(localRay, distance, bottomLeft, radius, out float lineHitDist)) {
                                    cast.entity = new PhysicsEntity(entity);
                                    cast.distance = lineHitDist;
                                    cast.point = ray.origin + ray.direction * lineHitDist;
                                    // The normal runs from the world position of the corner,
                                    // rotated and moved by body.position, to the circle centre at
                                    // contact.
                                    cast.normal = math.normalize(cast.point - ((col.rotation * bottomLeft) + body.position));
                                }
                            } else if (math.dot(MathUtil.UP_RIGHT, localRay.origin - topRightCorner) > 0f) {
                                if (MathUtil.RayCircleIntersection(localRay, distance, topRight, radius, out float lineHitDist)) {
                                    cast.entity = new PhysicsEntity(entity);
                                    cast.distance = lineHitDist;
                                    cast.point = ray.origin + ray.direction * lineHitDist;
                                    cast.normal = math.normalize(cast.point - ((col.rotation * topRight) + body.position));
                                }
                            }
                            if (!cast.DidHit()) {
                                if (math.dot(MathUtil.UP_LEFT, localRay.origin - topLeftCorner) > 0f) {
                                    if (MathUtil.RayCircleIntersection(localRay, distance, topLeft, radius, out float lineHitDist)) {
                                        cast.entity = new PhysicsEntity(entity);
                                        cast.distance = lineHitDist;
                                        cast.point = ray.origin + ray.direction * lineHitDist;
                                        cast.normal = math.normalize(cast.point - ((col.rotation * topLeft) + body.position));
                                    }
                                } else if (math.dot(MathUtil.DOWN_RIGHT, localRay.origin - bottomRightCorner) > 0f) {
                                    if (MathUtil.RayCircleIntersection(localRay, distance, bottomRight, radius, out float lineHitDist)) {
                                        cast.entity = new PhysicsEntity(entity);
                                        cast.distance = lineHitDist;
                                        cast.point = ray.origin + ray.direction * lineHitDist;
                                        cast.normal = math.normalize(cast.point - ((col.rotation * bottomRight) + body.position));
                                    }
                                }
                            }
                        }
                    }
                }
            } else if (col.type == ColliderType.Capsule) {
                // The capsule branch works in world axes with the middle box centred on
                // body.position; col.rotation is not applied here.
                float2 boxSize = col.GetCapsuleBoxSize();
                // Same immediate-overlap shortcut as the box case, using a circle-capsule
                // separation test on the capsule's box size.
                if (SeparationUtil.GetCircleCapsuleNormalSeparation(origin, radius, body.position, boxSize, out float2 normal, out float separation)) {
                    cast.entity = new PhysicsEntity(entity);
                    cast.distance = 0f;
                    cast.point = origin;
                    cast.normal = -normal;
                } else {
                    // Middle box grown in height by radius on each side: extents.y gains radius,
                    // so a box of height h becomes h + 2*radius, and its top and bottom edges
                    // become the grown flat faces.
                    bounds middleBox = new bounds(body.position, boxSize);
                    middleBox.extents.y += radius;
                    // Only the face on the origin's side is tried: the top when above, the bottom
                    // when below.
                    if (origin.y > middleBox.max.y) {
                        // Top edge from the grown box's top-left to top-right; its normal is world
                        // up because no rotation is used.
                        if (MathUtil.RayLineIntersection(ray, distance, new float2(middleBox.min.x, middleBox.max.y), middleBox.max, out float hitDistance)) {
                            cast.entity = new PhysicsEntity(entity);
                            cast.distance = hitDistance;
                            cast.point = ray.origin + ray.direction * hitDistance;
                            cast.normal = MathUtil.UP;
                        }
                    } else if (origin.y < middleBox.min.y) {
                        if (MathUtil.RayLineIntersection(ray, distance, middleBox.min, new float2(middleBox.max.x, middleBox.min.y), out float hitDistance)) {
                            cast.entity = new PhysicsEntity(entity);
                            cast.distance = hitDistance;
                            cast.point = ray.origin + ray.direction * hitDistance;
                            cast.normal = MathUtil.DOWN;
                        }
                    }

                    // Failing the flat faces, the end cap on the origin's side is tried as a
                    // circle around the cap centre with radius middleBox.extents.y, the grown
                    // half-height.
                    if (!cast.DidHit()) {
                        if (ray.origin.x < middleBox.min.x) // compare only once. True on the left side
                        {
                            float2 center = body.position + col.GetCapsuleLeftCircleOffset();
                            if (MathUtil.RayCircleIntersection(ray, distance, center, middleBox.extents.y, out float hitDistance)) {
                                cast.entity = new PhysicsEntity(entity);
                                cast.distance = hitDistance;
                                cast.point = ray.origin + ray.direction * hitDistance;
                                cast.normal = math.normalize(cast.point - center);
                            }
                        } else if (ray.origin.x > middleBox.max.x) // compare only once. True on the right side
                          {
                            float2 center = body.position + col.GetCapsuleRightCircleOffset();
                            if (MathUtil.RayCircleIntersection(ray, distance, center, middleBox.extents.y, out float hitDistance)) {
                                cast.entity = new PhysicsEntity(entity);
                                cast.distance = hitDistance;
                                cast.point = ray.origin + ray.direction * hitDistance;
                                cast.normal = math.normalize(cast.point - center);
                            }
                        }
                    }
                }
            }
            // Every hit so far recorded the moving circle's centre; stepping back along the normal
            // by radius gives the contact point on the collider. E.g. a centre at (2,0) with
            // normal (1,0) and radius 0.5 becomes (1.5,0).
            if (cast.entity.IsValid()) {
                cast.point += -cast.normal * radius;
            }

            return cast;
        }

        /// <summary>
        /// Finds the nearest hit among one cell's entities. closestHit starts invalid with distance
        /// float.MaxValue and is passed by ref to RayCastWithCollider for the collider and each
        /// trigger, which overwrite it only with strictly nearer hits, so the result is the minimum
        /// over every shape in the cell.
        /// </summary>
        private static RayCastHit GetClosestHit<T>(T query, UnsafeNativeList<PartitionGridEntity> entities, ray ray, float distance, int layerMask) where T : struct, IRayCastQuery {
            int length = entities.Length;
            RayCastHit closestHit = RayCastHit.invalid;
            closestHit.distance = float.MaxValue;
            for (int i = 0; i < length; i++) {
                PartitionGridEntity partitionEntity = entities[i];
                bounds bounds = partitionEntity.bounds;
                ECSEntity entity = partitionEntity.entity;
                // Prefilter: layer bits must overlap and the ray must reach the entry's bounds
                // before distance; e.g. with distance 5, bounds first hit at 6 are skipped without
                // reading components.
                if ((layerMask & partitionEntity.layerMask) != 0 && bounds.IntersectRay(ray, out float boundsHitDistance) && boundsHitDistance < distance) {
                    RigidbodyComp body = query.GetRigidbodyComp(entity);

                    if (query.HasColliderComp(entity)) {
                        ColliderComp col = query.GetColliderComp(entity);
                        RayCastWithCollider(query, entity, body, col, ray, distance, layerMask, ref closestHit);
                    }

                    if (query.HasTriggersComp(entity)) {
                        TriggersComp triggers = query.GetTriggersComp(entity);
                        int triggersLength = triggers.triggers.Count;
                        for (int j = 0; j < triggersLength; j++) {
                            ColliderComp trigger = triggers.triggers[j];
                            RayCastWithCollider(query, entity, body, trigger, ray, distance, layerMask, ref closestHit);
                        }
                    }
                }
            }
            return closestHit;
        }
        /// <summary>
        /// Adds one hit per not-yet-seen entity of this cell to hits, the nearest among its
        /// collider and triggers. entitiesSeen is shared with the other cells of the same
        /// RayCastAll call.
        /// </summary>
        private static void AddAllHits<T>(T query, UnsafeNativeList<PartitionGridEntity> entities, NativeList<RayCastHit> hits, NativeHashMap<ECSEntity, byte> entitiesSeen, ray ray, float distance, int layerMask) where T : struct, IRayCastQuery {
            int length = entities.Length;
            for (int i = 0; i < length; i++) {
                PartitionGridEntity partitionEntity = entities[i];
                bounds bounds = partitionEntity.bounds;

                ECSEntity entity = partitionEntity.entity;
                // Marking happens before the filters, so an entity rejected here is not retested
                // in later cells; its filters use the same full ray and bounds in every cell.
                if (entitiesSeen.ContainsKey(entity))
                    continue;
                entitiesSeen.TryAdd(entity, 0);


                if ((layerMask & partitionEntity.layerMask) != 0 && bounds.IntersectRay(ray, out float boundsHitDistance) && boundsHitDistance < distance) {
                    RigidbodyComp body = query.GetRigidbodyComp(entity);

                    bool didAdd = false;
                    // Starts at float.MaxValue so any trigger hit can beat it; the collider,
                    // tested first, is taken without comparison.
                    RayCastHit closestHit = default; closestHit.distance = float.MaxValue;


                    if (query.HasColliderComp(entity)) {
                        ColliderComp col = query.GetColliderComp(entity);
                        if (RayCastAllWithCollider(query, entity, body, col, ray, distance, layerMask, out RayCastHit hit)) {
                            closestHit = hit;
                            didAdd = true;
                        }
                    }

                    if (query.HasTriggersComp(entity)) {
                        TriggersComp triggers = query.GetTriggersComp(entity);
                        int triggersLength = triggers.triggers.Count;
                        for (int j = 0; j < triggersLength; j++) {
                            ColliderComp trigger = triggers.triggers[j];
                            if (RayCastAllWithCollider(query, entity, body, trigger, ray, distance, layerMask, out RayCastHit hit) && hit.distance < closestHit.distance) {
                                closestHit = hit;
                                didAdd = true;
                            }
                        }
                    }

                    // didAdd is set only by a successful test, so entities whose shapes all missed
                    // add nothing.
                    if (didAdd)
                        hits.Add(ref closestHit);
                }
            }
        }

        /// <summary>
        /// Updates curHit when this shape is hit within distance and strictly nearer than
        /// curHit.distance, and otherwise leaves it unchanged. The per-shape layer check repeats
        /// the entry-level one because each collider or trigger carries its own layer.
        /// </summary>
        private static void RayCastWithCollider<T>(T query, ECSEntity entity, RigidbodyComp body, ColliderComp col, ray ray, float distance, int layerMask, ref RayCastHit curHit) where T : struct, IRayCastQuery {
            if (!PhysicsUtil.CheckLayer(col.layer, layerMask))
                return;

            if (col.type == ColliderType.Circle) {
                if (MathUtil.RayCircleIntersection(ray, distance, body.position, col.GetCircleRadius(), out float hitDistance) && hitDistance < curHit.distance) {
                    curHit.entity = new PhysicsEntity(entity);
                    curHit.distance = hitDistance;
                    curHit.point = ray.origin + ray.direction * hitDistance;
                    curHit.normal = math.normalize(curHit.point - body.position);
                    return;
                }
            } else if (col.type == ColliderType.Box) {
                // Local frame again: the box becomes axis-aligned at zero so the bounds ray test
                // applies, and hitDistance equals the world distance because rotation keeps
                // lengths.
                spinor invRot = col.rotation.inverse;
                ray localRay = new ray();
                localRay.origin = invRot * (ray.origin - body.position);
                localRay.direction = invRot * ray.direction;
                bounds localBounds = new bounds(float2.zero, col.size);

                // The hit must lie within distance, inclusive, and be strictly nearer than the
                // current best.
                if (localBounds.IntersectRay(localRay, out float hitDistance) && hitDistance <= distance && hitDistance < curHit.distance) {
                    curHit.entity = new PhysicsEntity(entity);
                    curHit.distance = hitDistance;
                    curHit.point = ray.origin + ray.direction * hitDistance;
                    // The normal comes from which local face was hit, rotated back to world space.
                    GetBoxRayNormal(localRay, hitDistance, col.rotation, col.size, out curHit.normal);

                    return;
                }
            } else // Capsule 
              {
                // Capsule: a middle-box hit is accepted only on its top or bottom face; a
                // side-face hit means the ray arrives at an end, where the rounded caps decide
                // instead.
                spinor invRot = col.rotation.inverse;
                ray localRay = new ray();
                localRay.origin = invRot * (ray.origin - body.position);
                localRay.direction = invRot * ray.direction;

                // The entry test uses col.size, while the face choice below uses
                // GetCapsuleBoxSize.
                bounds middleBox = new bounds(float2.zero, col.size);
                SeparationSide sideHit = SeparationSide.None;

                if (middleBox.IntersectRay(localRay, out float hitDistance) && hitDistance <= distance && hitDistance < curHit.distance) {
                    // sideHit remembers which face was met and steers which end cap is tested
                    // below.
                    sideHit = GetBoxRayNormal(localRay, hitDistance, col.rotation, col.GetCapsuleBoxSize(), out float2 normal);
                    if (sideHit == SeparationSide.Up || sideHit == SeparationSide.Down) {
                        curHit.entity = new PhysicsEntity(entity);
                        curHit.distance = hitDistance;
                        curHit.point = ray.origin + ray.direction * hitDistance;
                        curHit.normal = normal;
                    }
                }

                // The right cap is tried when no face was met or the right face was; a left-face
                // hit skips it. On a hit sideHit becomes Right, which also skips the left cap.
                if (sideHit == SeparationSide.None || sideHit == SeparationSide.Right) // if on left side of box, we dont need to check the circle on the right
                {
                    float2 center = body.position + col.GetCapsuleRightCircleOffset();
                    if (MathUtil.RayCircleIntersection(ray, distance, center, col.GetCapsuleRadius(), out hitDistance) && hitDistance < curHit.distance) {
                        curHit.entity = new PhysicsEntity(entity);
                        curHit.distance = hitDistance;
                        curHit.point = ray.origin + ray.direction * hitDistance;
                        curHit.normal = math.normalize(curHit.point - center);
                        sideHit = SeparationSide.Right;
                    }
                }
                // The left cap is tried when no face was met or the left face was; as elsewhere,
                // only a strictly nearer hit replaces curHit.
                if (sideHit == SeparationSide.None || sideHit == SeparationSide.Left) // if on right side of box, we dont need to check the circle on the left
                {
                    float2 center = body.position + col.GetCapsuleLeftCircleOffset();
                    if (MathUtil.RayCircleIntersection(ray, distance, center, col.GetCapsuleRadius(), out hitDistance) && hitDistance < curHit.distance) {
                        curHit.entity = new PhysicsEntity(entity);
                        curHit.distance = hitDistance;
                        curHit.point = ray.origin + ray.direction * hitDistance;
                        curHit.normal = math.normalize(curHit.point - center);
                    }
                }
            }
        }
        /// <summary>
        /// Standalone variant of RayCastWithCollider: reports this shape's own hit through out hit
        /// and returns true, with no comparison to other hits; every miss path sets hit to default
        /// and returns false. For capsules the first successful part wins: middle box, then right
        /// cap, then left cap.
        /// </summary>
        private static bool RayCastAllWithCollider<T>(T query, ECSEntity entity, RigidbodyComp body, ColliderComp col, ray ray, float distance, int layerMask, out RayCastHit hit) where T : struct, IRayCastQuery {
            if (!PhysicsUtil.CheckLayer(col.layer, layerMask)) {
                hit = default;
                return false;
            }

            if (col.type == ColliderType.Circle) {
                if (MathUtil.RayCircleIntersection(ray, distance, body.position, col.GetCircleRadius(), out float hitDistance)) {
                    hit.entity = new PhysicsEntity(entity);
                    hit.distance = hitDistance;
                    hit.point = ray.origin + ray.direction * hitDistance;
                    hit.normal = math.normalize(hit.point - body.position);
                    return true;
                }
            } else if (col.type == ColliderType.Box) {
                spinor invRot = col.rotation.inverse;
                ray localRay = new ray();
                localRay.origin = invRot * (ray.origin - body.position);
                localRay.direction = invRot * ray.direction;
                bounds localBounds = new bounds(float2.zero, col.size);

                if (localBounds.IntersectRay(localRay, out float hitDistance) && hitDistance <= distance) {
                    hit.entity = new PhysicsEntity(entity);
                    hit.distance = hitDistance;
                    hit.point = ray.origin + ray.direction * hitDistance;
                    GetBoxRayNormal(localRay, hitDistance, col.rotation, col.size, out hit.normal);
                    return true;
                }
            } else // Capsule 
              {
                spinor invRot = col.rotation.inverse;
                ray localRay = new ray();
                localRay.origin = invRot * (ray.origin - body.position);
                localRay.direction = invRot * ray.direction;

                bounds middleBox = new bounds(float2.zero, col.GetCapsuleBoxSize());
                SeparationSide sideHit = SeparationSide.None;

                if (middleBox.IntersectRay(localRay, out float hitDistance) && hitDistance <= distance) {
                    sideHit = GetBoxRayNormal(localRay, hitDistance, col.rotation, col.GetCapsuleBoxSize(), out float2 normal);
                    // Besides top and bottom faces, a box hit also counts when the local origin
                    // lies inside the middle box.
                    if (sideHit == SeparationSide.Up || sideHit == SeparationSide.Down || middleBox.Contains(localRay.origin)) {
                        hit.entity = new PhysicsEntity(entity);
                        hit.distance = hitDistance;
                        hit.point = ray.origin + ray.direction * hitDistance;
                        hit.normal = normal;
                        return true;
                    }
                }
                if (sideHit == SeparationSide.None || sideHit == SeparationSide.Right) // if on left side of box, we dont need to check the circle on the right
                {
                    float2 center = body.position + col.GetCapsuleRightCircleOffset();
                    // Returns at once, so when no box face was met and both caps are in reach, the
                    // right cap's hit is the one reported.
                    if (MathUtil.RayCircleIntersection(ray, distance, center, col.GetCapsuleRadius(), out hitDistance)) {
                        hit.entity = new PhysicsEntity(entity);
                        hit.distance = hitDistance;
                        hit.point = ray.origin + ray.direction * hitDistance;
                        hit.normal = math.normalize(hit.point - center);
                        return true;
                    }
                }
                if (sideHit == SeparationSide.None || sideHit == SeparationSide.Left) // if on right side of box, we dont need to check the circle on the left
                {
                    float2 center = body.position + col.GetCapsuleLeftCircleOffset();
                    if (MathUtil.RayCircleIntersection(ray, distance, center, col.GetCapsuleRadius(), out hitDistance)) {
                        hit.entity = new PhysicsEntity(entity);
                        hit.distance = hitDistance;
                        hit.point = ray.origin + ray.direction * hitDistance;
                        hit.normal = math.normalize(hit.point - center);
                        return true;
                    }
                }
            }

            hit = default;
            return false;
        }

        /// <summary>
        /// True when point lies inside this one shape and its layer passes. A box is tested by
        /// moving the point into the box's local frame; a capsule by its middle box and then either
        /// cap circle, in world axes.
        /// </summary>
        private static bool OverlapPointWithCollider(RigidbodyComp body, ColliderComp col, float2 point, int layerMask) {
            if (!PhysicsUtil.CheckLayer(col.layer, layerMask)) {
                return false;
            }

            if (col.type == ColliderType.Circle) {
                if (MathUtil.DoesCirclePointOverlap(point, body.position, col.GetCircleRadius())) {
                    return true;
                }
            } else if (col.type == ColliderType.Box) {
                // E.g. size (2,1) rotated 90 degrees at body (0,0): world point (0,0.9) maps to
                // local x of plus or minus 0.9 with y 0, inside half-width 1 and half-height 0.5.
                var localBounds = new bounds(float2.zero, col.size);
                var localPoint = col.rotation.inverse * (point - body.position);

                if (localBounds.Contains(localPoint)) {
                    return true;
                }
            } else // Capsule 
              {
                // The capsule's middle box is axis-aligned at body.position; col.rotation is not
                // used for capsules.
                bounds middleBox = new bounds(body.position, col.GetCapsuleBoxSize());
                if (middleBox.Contains(point)) {
                    return true;
                }

                float r = col.GetCapsuleRadius();
                if (MathUtil.DoesCirclePointOverlap(point, body.position + col.GetCapsuleLeftCircleOffset(), r)) {
                    return true;
                }
                if (MathUtil.DoesCirclePointOverlap(point, body.position + col.GetCapsuleRightCircleOffset(), r)) {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Returns the first entity in this cell whose collider or a trigger overlaps the circle,
        /// or invalid. areaBounds, the square around the circle, prefilters entries by their stored
        /// bounds before any component is read.
        /// </summary>
        private static PhysicsEntity OverlapCircleInCell<T>(T query, PartitionGrid grid, float2 position, float radius, bounds areaBounds, int2 cell, int layerMask) where T : struct, IRayCastQuery {
            if (grid.TryGetEntitiesUnsafe(cell, out UnsafeNativeList<PartitionGridEntity> entities)) {
                int length = entities.Length;
                for (int i = 0; i < length; i++) {
                    PartitionGridEntity partitionEntity = entities[i];

                    ECSEntity entity = partitionEntity.entity;
                    bounds bounds = partitionEntity.bounds;
                    if ((layerMask & partitionEntity.layerMask) != 0 && bounds.Intersects(areaBounds)) {
                        RigidbodyComp body = query.GetRigidbodyComp(entity);
                        if (query.HasColliderComp(entity)) {
                            ColliderComp col = query.GetColliderComp(entity);
                            if (OverlapCircleWithCollider(body, col, position, radius, layerMask))
                                return new PhysicsEntity(entity);
                        }
                        if (query.HasTriggersComp(entity)) {
                            TriggersComp triggers = query.GetTriggersComp(entity);
                            int triggersCount = triggers.triggers.Count;
                            for (int j = 0; j < triggersCount; j++) {
                                if (OverlapCircleWithCollider(body, triggers.triggers[j], position, radius, layerMask))
                                    return new PhysicsEntity(entity);
                            }
                        }
                    }
                }
            }

            return PhysicsEntity.invalid;
        }
        /// <summary>
        /// Appends overlapping entities of this cell to hitEntities, skipping any already in
        /// entitiesSeen and marking each new one before testing. didAdd keeps one entry per entity
        /// even when several of its shapes overlap.
        /// </summary>
        private static void OverlapCircleInCellAll<T>(T query, PartitionGrid grid, float2 position, float radius, bounds areaBounds, int2 cell, NativeList<PhysicsEntity> hitEntities, int layerMask, NativeHashMap<ECSEntity, byte> entitiesSeen) where T : struct, IRayCastQuery {
            if (grid.TryGetEntitiesUnsafe(cell, out UnsafeNativeList<PartitionGridEntity> entities)) {
                int length = entities.Length;
                for (int i = 0; i < length; i++) {
                    PartitionGridEntity partitionEntity = entities[i];

                    ECSEntity entity = partitionEntity.entity;

                    if (entitiesSeen.ContainsKey(entity))
                        continue;

                    entitiesSeen.TryAdd(entity, 0);

                    bounds bounds = partitionEntity.bounds;
                    if ((layerMask & partitionEntity.layerMask) != 0 && bounds.Intersects(areaBounds)) {
                        RigidbodyComp body = query.GetRigidbodyComp(entity);
                        bool didAdd = false;

                        if (query.HasColliderComp(entity)) {
                            ColliderComp col = query.GetColliderComp(entity);
                            if (OverlapCircleWithCollider(body, col, position, radius, layerMask)) {
                                PhysicsEntity hit = new(entity);
                                hitEntities.Add(ref hit);

                                didAdd = true;
                            }
                        }

                        if (!didAdd && query.HasTriggersComp(entity)) {
                            TriggersComp triggers = query.GetTriggersComp(entity);
                            int triggersCount = triggers.triggers.Count;
                            for (int j = 0; j < triggersCount && !didAdd; j++) {
                                if (OverlapCircleWithCollider(body, triggers.triggers[j], position, radius, layerMask)) {
                                    didAdd = true;
                                    PhysicsEntity hit = new(entity);
                                    hitEntities.Add(ref hit);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Circle against one shape: circle-circle; a box via DoesBoxCircleOverlap with the box's
        /// inverse rotation; a capsule as an axis-aligned middle box plus two cap circles of
        /// GetCapsuleRadius, any one of which is enough.
        /// </summary>
        private static bool OverlapCircleWithCollider(RigidbodyComp body, ColliderComp col, float2 position, float radius, int layerMask) {
            if (!PhysicsUtil.CheckLayer(col.layer, layerMask)) {
                return false;
            }

            if (col.type == ColliderType.Circle) {
                if (MathUtil.DoesCircleCircleOverlap(position, radius, body.position, col.GetCircleRadius())) {
                    return true;
                }
            } else if (col.type == ColliderType.Box) {
                if (MathUtil.DoesBoxCircleOverlap(body.position, col.size, col.rotation.inverse, position, radius)) {
                    return true;
                }
            } else // Capsule 
              {
                bounds middleBox = new bounds(body.position, col.GetCapsuleBoxSize());
                if (MathUtil.DoesAABBCircleOverlap(middleBox, position, radius)) {
                    return true;
                }

                float r = col.GetCapsuleRadius();
                if (MathUtil.DoesCircleCircleOverlap(position, radius, body.position + col.GetCapsuleLeftCircleOffset(), r)) {
                    return true;
                }
                if (MathUtil.DoesCircleCircleOverlap(position, radius, body.position + col.GetCapsuleRightCircleOffset(), r)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first entity in this cell overlapping the rotated box, or invalid.
        /// areaBounds, the axis-aligned rectangle around the box, prefilters entries before any
        /// component read.
        /// </summary>
        private static PhysicsEntity OverlapBoxInCell<T>(T query, PartitionGrid grid, float2 center, float2 size, spinor rotation, bounds areaBounds, int2 cell, int layerMask) where T : struct, IRayCastQuery {
            if (grid.TryGetEntitiesUnsafe(cell, out UnsafeNativeList<PartitionGridEntity> entities)) {
                int length = entities.Length;
                for (int i = 0; i < length; i++) {
                    PartitionGridEntity partitionEntity = entities[i];

                    ECSEntity entity = partitionEntity.entity;
                    bounds bounds = partitionEntity.bounds;
                    if ((layerMask & partitionEntity.layerMask) != 0 && bounds.Intersects(areaBounds)) {
                        RigidbodyComp body = query.GetRigidbodyComp(entity);
                        if (query.HasColliderComp(entity)) {
                            ColliderComp col = query.GetColliderComp(entity);
                            if (OverlapBoxWithCollider(body, col, center, size, rotation, layerMask))
                                return new PhysicsEntity(entity);
                        }
                        if (query.HasTriggersComp(entity)) {
                            TriggersComp triggers = query.GetTriggersComp(entity);
                            int triggersCount = triggers.triggers.Count;
                            for (int j = 0; j < triggersCount; j++) {
                                if (OverlapBoxWithCollider(body, triggers.triggers[j], center, size, rotation, layerMask))
                                    return new PhysicsEntity(entity);
                            }
                        }
                    }
                }
            }

            return PhysicsEntity.invalid;
        }
        /// <summary>
        /// Same seen-map and didAdd rules as OverlapCircleInCellAll, using the rotated box test.
        /// </summary>
        private static void OverlapBoxInCellAll<T>(T query, PartitionGrid grid, float2 center, float2 size, spinor rotation, bounds areaBounds, int2 cell, NativeList<PhysicsEntity> hitEntities, int layerMask, NativeHashMap<ECSEntity, byte> entitiesSeen) where T : struct, IRayCastQuery {
            if (grid.TryGetEntitiesUnsafe(cell, out UnsafeNativeList<PartitionGridEntity> entities)) {
                int length = entities.Length;
                for (int i = 0; i < length; i++) {
                    PartitionGridEntity partitionEntity = entities[i];

                    ECSEntity entity = partitionEntity.entity;

                    if (entitiesSeen.ContainsKey(entity))
                        continue;

                    entitiesSeen.TryAdd(entity, 0);

                    bounds bounds = partitionEntity.bounds;
                    if ((layerMask & partitionEntity.layerMask) != 0 && bounds.Intersects(areaBounds)) {
                        RigidbodyComp body = query.GetRigidbodyComp(entity);
                        bool didAdd = false;

                        if (query.HasColliderComp(entity)) {
                            ColliderComp col = query.GetColliderComp(entity);
                            if (OverlapBoxWithCollider(body, col, center, size, rotation, layerMask)) {
                                PhysicsEntity hit = new(entity);
                                hitEntities.Add(ref hit);

                                didAdd = true;
                            }
                        }

                        if (!didAdd && query.HasTriggersComp(entity)) {
                            TriggersComp triggers = query.GetTriggersComp(entity);
                            int triggersCount = triggers.triggers.Count;
                            for (int j = 0; j < triggersCount && !didAdd; j++) {
                                if (OverlapBoxWithCollider(body, triggers.triggers[j], center, size, rotation, layerMask)) {
                                    didAdd = true;
                                    PhysicsEntity hit = new(entity);
                                    hitEntities.Add(ref hit);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rotated query box against one shape. For a circle collider the query box is the box and
        /// the collider the circle, so the query rotation's inverse is passed; box-box passes both
        /// rotations and discards the out values.
        /// </summary>
        private static bool OverlapBoxWithCollider(RigidbodyComp body, ColliderComp col, float2 center, float2 size, spinor rotation, int layerMask) {
            if (!PhysicsUtil.CheckLayer(col.layer, layerMask)) {
                return false;
            }

            if (col.type == ColliderType.Circle) {
                if (MathUtil.DoesBoxCircleOverlap(center, size, rotation.inverse, body.position, col.GetCircleRadius())) {
                    return true;
                }
            } else if (col.type == ColliderType.Box) {
                if (MathUtil.DoesBoxBoxOverlap(center, size, rotation, body.position, col.size, col.rotation, out _, out _)) {
                    return true;
                }
            } else // Capsule 
              {
                // The capsule's middle box is treated as axis-aligned at body.position; after it
                // the two cap circles are tried against the query box.
                if (MathUtil.DoesAABBBoxOverlap(new bounds(body.position, col.GetCapsuleBoxSize()), center, size, rotation, out _, out _)) {
                    return true;
                }

                // Inverse computed once and used by both cap tests.
                spinor rotInv = rotation.inverse;

                float r = col.GetCapsuleRadius();
                if (MathUtil.DoesBoxCircleOverlap(center, size, rotInv, body.position + col.GetCapsuleLeftCircleOffset(), r)) {
                    return true;
                }
                if (MathUtil.DoesBoxCircleOverlap(center, size, rotInv, body.position + col.GetCapsuleRightCircleOffset(), r)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the face of an axis-aligned local box that a ray hit, returns it, and gives the
        /// world normal through out. The hit point is divided by size per axis so the box acts as a
        /// unit square, letting the larger of |x| and |y| choose the face whatever the aspect
        /// ratio.
        /// </summary>
        private static SeparationSide GetBoxRayNormal(ray localRay, float hitDistance, spinor rotation, float2 size, out float2 normal) {
            // Find normal
            float2 localHitPoint = localRay.origin + localRay.direction * hitDistance;
            // E.g. size (4,2) with local hit (1.5,1) on the top face: unscaled, |x| 1.5 beats y 1
            // and would choose a side, but scaled to (0.375,0.5) y wins and Up is chosen.
            localHitPoint.x /= size.x;
            localHitPoint.y /= size.y;

            SeparationSide sideHit;
            float upDot = math.dot(localHitPoint, MathUtil.UP);
            float rightDot = math.dot(localHitPoint, MathUtil.RIGHT);

            float2 localNormal;
            // Positive y: Up when y strictly exceeds |x|, otherwise the sign of x picks Right or
            // Left, so an exact corner tie goes to a side face.
            if (upDot > 0f) {
                if (upDot > math.abs(rightDot)) {
                    sideHit = SeparationSide.Up;
                    localNormal = MathUtil.UP;
                } else if (rightDot > 0f) {
                    sideHit = SeparationSide.Right;
                    localNormal = MathUtil.RIGHT;
                } else {
                    sideHit = SeparationSide.Left;
                    localNormal = MathUtil.LEFT;
                }
            } else if (math.abs(upDot) > math.abs(rightDot)) {
                sideHit = SeparationSide.Down;
                localNormal = MathUtil.DOWN;
            } else if (rightDot > 0f) {
                sideHit = SeparationSide.Right;
                localNormal = MathUtil.RIGHT;
            } else {
                sideHit = SeparationSide.Left;
                localNormal = MathUtil.LEFT;
            }

            // The local normal is rotated to world space by the box rotation, while the returned
            // side stays in local terms.
            normal = rotation * localNormal;
            return sideHit;
        }
    }
}
