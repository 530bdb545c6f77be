/*
 * Checks whether a layer's bit is set in a mask. For example, layer 3 with mask 0b1010 tests bit 8
 * and returns true.
 */
using System.Runtime.CompilerServices;

namespace AldeTec {
    public static class PhysicsUtil {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool CheckLayer(int layer, int layerMask) {
            return (1 << layer & layerMask) != 0;
        }
    }
}
