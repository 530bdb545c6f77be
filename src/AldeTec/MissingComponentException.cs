/*
 * Exception whose message names the entity and the component type it lacks.
 */
using System;

namespace AldeTec {
    public class MissingComponentException : Exception {
        internal MissingComponentException(PhysicsEntity entity, Type component)
            : base($"{entity} is missing the {component.Name} component!") {
        }
    }
}
