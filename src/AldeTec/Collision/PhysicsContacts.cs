/*
 * Defines the records kept for two entities in contact and for an entity touching a tile map cell.
 * It also defines the keys that identify those pairs and the public copies handed to game jobs.
 * The internal records carry an index that orders them through CompareTo and feeds their
 * checksums. The public copies drop that index and wrap each ECSEntity in a PhysicsEntity. Each
 * record has several string forms, and the deterministic variants leave out the entities.
 */
using System;
using GGECS;
using GGUtil.Hash;
using GGUtil.Serialization;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace AldeTec.Collision
{
    internal struct EntityContactKey : IEquatable<EntityContactKey>
    {
        public ECSEntity entity1;
        public ECSEntity entity2;

        /// <summary>
        /// Stores the pair with the lower entity index first, so that (a, b) and (b, a) build equal
        /// keys. When the indices are equal, the second argument is stored first.
        /// </summary>
        public EntityContactKey(ECSEntity entity1, ECSEntity entity2)
        {
            if (entity1.index < entity2.index)
            {
                this.entity1 = entity1;
                this.entity2 = entity2;
            }
            else
            {
                this.entity1 = entity2;
                this.entity2 = entity1;
            }
        }

        /// <summary>
        /// Compares slot by slot and relies on the constructor's ordering. A key whose fields are
        /// set directly in swapped order would not match.
        /// </summary>
        public bool Equals(EntityContactKey other)
        {
            return entity1.Equals(other.entity1) && entity2.Equals(other.entity2);
        }

        public override bool Equals(object obj)
        {
            if (obj is EntityContactKey key)
            {
                return Equals(key);
            }

            return false;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by 397 before the XOR keeps the two slots from contributing
                // symmetrically. unchecked lets the product wrap instead of throwing in a checked
                // context.
                return (entity1.GetHashCode() * 397) ^ entity2.GetHashCode();
            }
        }

        public override string ToString()
        {
            return $"entity1: {entity1} entity2: {entity2}";
        }
    }

    /// <summary>
    /// Identifies one entity against one tile map cell. Unlike EntityContactKey, it needs no
    /// ordering, because its two parts have different types.
    /// </summary>
    internal struct TileMapContactKey : IEquatable<TileMapContactKey>
    {
        public ECSEntity entity;
        public int2 cell;

        public TileMapContactKey(ECSEntity entity, int2 cell)
        {
            this.entity = entity;
            this.cell = cell;
        }

        public bool Equals(TileMapContactKey other)
        {
            return entity.Equals(other.entity) && cell.Equals(other.cell);
        }

        public override bool Equals(object obj)
        {
            if (obj is TileMapContactKey key)
            {
                return Equals(key);
            }

            return false;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (entity.GetHashCode() * 397) ^ cell.GetHashCode();
            }
        }
    }

    /// <summary>
    /// Records a contact between two entities. The entities, seed and velocities travel to game
    /// jobs, while index sets the contact's place in sorted order.
    /// </summary>
    internal struct EntityContact : IComparable<EntityContact>
    {
        public ECSEntity entity1;
        public ECSEntity entity2;
        public int seed;

        public float2 normal;
        public float separation;
        public float2 entity1Velocity;
        public float2 entity2Velocity;

        /// <summary>
        /// Running impulse totals along the normal and the tangent, copied unchanged into
        /// GameEntityContact.
        /// </summary>
        public float accumulatedNormalImpulse;
        public float accumulatedTangentImpulse;

        /// <summary>
        /// Sort key used by CompareTo; it is also the last value mixed into the checksum.
        /// </summary>
        public int index;

        /// <summary>
        /// Orders by index alone, so two contacts with equal index compare equal whatever their
        /// other fields hold.
        /// </summary>
        public int CompareTo(EntityContact other)
        {
            return index.CompareTo(other.index);
        }
        
        public override string ToString()
        {
            return $"{entity1} {entity2} {normal} {separation} {accumulatedNormalImpulse} {accumulatedTangentImpulse} {entity1Velocity} {entity2Velocity}";
        }

        public string DeterministicToString()
        {
            return $"{index} {normal} {separation} {accumulatedNormalImpulse} {accumulatedTangentImpulse}";
        }
        
        public FixedString512 ToFixedString()
        {
            return $"entity1 {entity1.index} entity2 {entity2.index} seed {seed} normal {normal} separation {separation} e1vel {entity1Velocity} e2vel {entity2Velocity} accNormImpulse {accumulatedNormalImpulse} accTangentImpulse {accumulatedTangentImpulse} index {index}";
        }

        public FixedString512 DeterministicToFixedString()
        {
            return $"seed {seed} normal {normal} separation {separation} e1vel {entity1Velocity} e2vel {entity2Velocity} accNormImpulse {accumulatedNormalImpulse} accTangentImpulse {accumulatedTangentImpulse} index {index}";
        }

        public UInt32 GetChecksum()
        {
            // The checksum covers normal, separation, both impulses and index. Entities, seed and
            // velocities do not feed it, so contacts that differ only there hash the same.
            uint hash = GGHash.Combine(GGHash.CalculateChecksum(normal), GGHash.CalculateChecksum(separation));
            hash = GGHash.Combine(hash, GGHash.CalculateChecksum(accumulatedNormalImpulse));
            hash = GGHash.Combine(hash, GGHash.CalculateChecksum(accumulatedTangentImpulse));
            return GGHash.Combine(hash, GGHash.CalculateChecksum(index));
        }
    }

    /// <summary>
    /// Records a contact between one entity and one tile map cell. Next to the entity contact
    /// fields it adds the cell and collisionMask, and it holds one relative velocity instead of one
    /// per entity.
    /// </summary>
    internal struct TileMapContact : IComparable<TileMapContact>
    {
        public ECSEntity entity;
        public int seed;
        public int collisionMask;

        public int2 cell;

        public float2 normal;
        public float separation;
        public float2 relativeVelocity;

        public float accumulatedNormalImpulse;
        public float accumulatedTangentImpulse;

        public int index;

        public int CompareTo(TileMapContact other)
        {
            return index.CompareTo(other.index);
        }
        
        public override string ToString()
        {
            // collisionMask is printed as eight hex digits.
            return $"{entity} {cell} {collisionMask:x8} {normal} {separation} {accumulatedNormalImpulse} {accumulatedTangentImpulse} {relativeVelocity}";
        }

        public string DeterministicToString()
        {
            return $"{index} {cell} {normal} {separation} {accumulatedNormalImpulse} {accumulatedTangentImpulse}";
        }

        public FixedString4096 ToFixedString()
        {
            return $"entity {entity.index} seed {seed} collisionMask {collisionMask} cell {cell} normal {normal} separation {separation} relVel {relativeVelocity} accNormImpulse {accumulatedNormalImpulse} accTangentImpulse {accumulatedTangentImpulse} index {index}";
        }

        public FixedString4096 DeterministicToFixedString()
        {
            return $"seed {seed} collisionMask {collisionMask} cell {cell} normal {normal} separation {separation} relVel {relativeVelocity} accNormImpulse {accumulatedNormalImpulse} accTangentImpulse {accumulatedTangentImpulse} index {index}";
        }

        public UInt32 GetChecksum()
        {
            uint hash = GGHash.Combine(GGHash.CalculateChecksum(normal), GGHash.CalculateChecksum(separation));
            hash = GGHash.Combine(hash, GGHash.CalculateChecksum(accumulatedNormalImpulse));
            hash = GGHash.Combine(hash, GGHash.CalculateChecksum(accumulatedTangentImpulse));
            hash = GGHash.Combine(hash, GGHash.CalculateChecksum(index));
            // Unlike EntityContact, cell and collisionMask are also mixed in after index, so both
            // take part in the checksum.
            hash = GGHash.Combine(hash, GGHash.CalculateChecksum(cell));
            return GGHash.Combine(hash, GGHash.CalculateChecksum(collisionMask));
        }
    }

    /// <summary>
    /// Public copy of EntityContact handed to game jobs; it drops index and wraps both entities in
    /// PhysicsEntity.
    /// </summary>
    public struct GameEntityContact
    {
        public PhysicsEntity entity1;
        public PhysicsEntity entity2;
        public int seed;

        public float2 normal;
        public float separation;
        public float2 entity1Velocity;
        public float2 entity2Velocity;

        public float accumulatedNormalImpulse;
        public float accumulatedTangentImpulse;

        internal GameEntityContact(EntityContact contact)
        {
            this.entity1 = new PhysicsEntity(contact.entity1);
            this.entity2 = new PhysicsEntity(contact.entity2);
            this.seed = contact.seed;
            normal = contact.normal;
            this.separation = contact.separation;
            this.entity1Velocity = contact.entity1Velocity;
            this.entity2Velocity = contact.entity2Velocity;
            this.accumulatedNormalImpulse = contact.accumulatedNormalImpulse;
            this.accumulatedTangentImpulse = contact.accumulatedTangentImpulse;
        }
    }

    /// <summary>
    /// Public copy of TileMapContact handed to game jobs; it drops index and wraps the entity in
    /// PhysicsEntity.
    /// </summary>
    public struct GameTileMapContact
    {
        public PhysicsEntity entity;
        public int seed;
        public int collisionMask;

        public int2 cell;

        public float2 normal;
        public float separation;
        public float2 relativeVelocity;

        public float accumulatedNormalImpulse;
        public float accumulatedTangentImpulse;

        internal GameTileMapContact(TileMapContact contact)
        {
            entity = new PhysicsEntity(contact.entity);
            this.collisionMask = contact.collisionMask;

            this.cell = contact.cell;
            this.seed = contact.seed;
            this.normal = contact.normal;
            this.separation = contact.separation;
            this.relativeVelocity = contact.relativeVelocity;
            this.accumulatedNormalImpulse = contact.accumulatedNormalImpulse;
            this.accumulatedTangentImpulse = contact.accumulatedTangentImpulse;
        }
    }
}
