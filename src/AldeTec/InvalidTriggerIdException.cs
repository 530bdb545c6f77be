/*
 * Exception whose message says an entity has no trigger with the given id.
 */
using System;

namespace AldeTec {
    public class InvalidTriggerIdException : Exception {
        internal InvalidTriggerIdException(
            PhysicsEntity entity,
            uint triggerId) :
            base($"{entity} does not have a trigger with id {triggerId}") {
        }
    }
}
