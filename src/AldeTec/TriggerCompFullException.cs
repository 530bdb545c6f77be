using System;

namespace AldeTec {
    public class TriggerCompFullException : Exception {
        /// <summary>
        /// Raised when adding a trigger to an entity already at its trigger limit.
        /// </summary>
        internal TriggerCompFullException(
            PhysicsEntity entity) : base($"{entity} already has the maximum number of triggers!") {
        }
    }
}
