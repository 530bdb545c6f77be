/*
 * Exception whose message reports the given entity as invalid.
 */
using System;

namespace AldeTec {
    public class InvalidPhysicsEntityException : Exception {
        internal InvalidPhysicsEntityException(PhysicsEntity entity)
            : base($"{entity} is an invalid entity!") {
        }
    }
}
