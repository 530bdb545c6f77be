/*
 * Exception whose message says an entity has no collider with the given id, naming both.
 */
using System;

namespace AldeTec {
    public class InvalidColliderIdException : Exception {
        internal InvalidColliderIdException(
            PhysicsEntity entity,
            uint colliderId) :
            base($"{entity} does not have a collider with id {colliderId}") {
        }
    }
}
