/*
 * Public handle that wraps an ECS entity for users of the physics API. Equality, ordering, hashing
 * and the index all delegate to the wrapped entity. The invalid handle is the default-constructed
 * value, and IsValid compares the wrapped entity with ECSEntity.invalid.
 */
using System;
using GGECS;
using GGECS.Serialization;
using UnityEngine;

namespace AldeTec {
    [Serializable]
    public struct PhysicsEntity : IEquatable<PhysicsEntity>, IComparable<PhysicsEntity> {
        [SerializeField]
        [NoAutoRemap]
        internal ECSEntity ecsEntity;

        public static PhysicsEntity invalid => new();
        public int index => ecsEntity.index;

        internal PhysicsEntity(ECSEntity id) {
            ecsEntity = id;
        }

        public bool IsValid() {
            return ecsEntity != ECSEntity.invalid;
        }

        public int CompareTo(PhysicsEntity other) {
            return ecsEntity.CompareTo(other.ecsEntity);
        }

        public bool Equals(PhysicsEntity other) {
            return ecsEntity == other.ecsEntity;
        }

        /// <summary>
        /// A null argument or a value of any other type compares unequal.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null) {
                return false;
            }

            if (obj is PhysicsEntity entity) {
                return Equals(entity);
            }

            return false;
        }

        public override int GetHashCode() {
            return ecsEntity.GetHashCode();
        }

        public static bool operator ==(PhysicsEntity obj1, PhysicsEntity obj2) {
            return obj1.Equals(obj2);
        }

        public static bool operator !=(PhysicsEntity obj1, PhysicsEntity obj2) {
            return !(obj1 == obj2);
        }

        public override string ToString() {
            return $"Entity: {ecsEntity}";
        }
    }
}
