/*
 * Pairs a collider id with its collider data, and two states are equal only when both the id and
 * the data match.
 */
using System;
using GGECS;
using AldeTec.Collision;

namespace AldeTec {
    [Serializable]
    public struct ColliderState : IEquatable<ColliderState> {
        public uint colliderId;
        public ColliderData colliderData;

        public bool Equals(ColliderState other) {
            return colliderId == other.colliderId && colliderData.Equals(other.colliderData);
        }
    }
}
