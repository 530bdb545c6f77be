/*
 * Integrates force into velocity, applies drag as a divisor, clears the force and clamps speed
 * when maxSpeed is positive. With drag 2 and a step of 0.02, velocity is scaled by 1/1.04, about
 * 0.9615.
 */
using System.Runtime.CompilerServices;
using AldeTec.Misc;
using Unity.Mathematics;

namespace AldeTec
{
    internal static class UpdateUtil
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void UpdateForce(float fixedDeltaTime, float maxSpeed, ref RigidbodyComp body, ref KinematicComp kinematic)
        {
            body.velocity += kinematic.force * (body.invMass * fixedDeltaTime);
            body.velocity *= 1f / (1f + fixedDeltaTime * kinematic.drag);
            kinematic.force = float2.zero;
            
            if (maxSpeed > 0 && math.lengthsq(body.velocity) > maxSpeed * maxSpeed)
            {
                body.velocity = math.normalize(body.velocity) * maxSpeed;
            }
        }
    }
}
