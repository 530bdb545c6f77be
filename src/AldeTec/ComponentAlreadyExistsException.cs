/*
 * Exception whose message says a named component type already exists on an entity; the
 * parameterless form carries no custom message.
 */
using System;

namespace AldeTec {
    public class ComponentAlreadyExistsException : Exception {
        internal ComponentAlreadyExistsException(
            PhysicsEntity entity, Type component)
            : base($"{component.Name} already exists on {entity}!") {
        }

        internal ComponentAlreadyExistsException() {
        }
    }
}
