using System;
using System.Runtime.CompilerServices;
using GGECS;
using GGUtil.Math;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using FloatMath = GGUtil.Math.MathUtil;

namespace AldeTec.Collision
{
    /// <summary>
    /// Component form of a collider. An id of 0 marks an empty slot, so a default-initialised
    /// component never counts as a collider.
    /// </summary>
    internal struct ColliderComp : IECSComponent
    {
        public UInt32 id;
        public ColliderType type;
        public byte layer;
        public float2 size; //  circle diameter == x, capsule size == x,y, box size == x,y
        public spinor rotation;

        public spinor rotationInverse => rotation.inverse;
        
        public bool IsValid()
        {
            return id != 0;
        }

        public bounds CalculateBounds(float2 position)
        {
            if (type == ColliderType.Circle)
            {
                // A circle reads only size.x as its diameter, but its bounds are built from both
                // components of size.
                return new bounds(position, size);
            }
            else if (type == ColliderType.Box)
            {
                // A box's bounds depend on its rotation. Circle and capsule bounds here ignore
                // rotation.
                return FloatMath.GetBoundsOfBox(position, size, rotation);
            }
            else if (type == ColliderType.Capsule)
            {
                //  This is a conservative approx...  but will result in branches.
                return new bounds(position, size);
            }
            else
            {
                // An unknown type throws rather than returning empty bounds, which would drop the
                // collider silently.
                throw new InvalidOperationException($"Invalid collider type - {type}");
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetCircleRadius()
        {
            return size.x * 0.5f;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetCircleDiameter()
        {
            return size.x;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetCapsuleRadius()
        {
            // A capsule lies along local x. size.x is its full length end to end and size.y is its
            // thickness, so the radius comes from y.
            return size.y * 0.5f;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetCapsuleDiameter()
        {
            return size.y;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float2 GetCapsuleLeftCircleOffset()
        {
            // The end circles sit half the length minus one radius from the centre. For size (4,
            // 2): radius 1, so the offset is 1 unit left (2 - 1).
            return FloatMath.LEFT * ((size.x * 0.5f) - GetCapsuleRadius());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float2 GetCapsuleRightCircleOffset()
        {
            return FloatMath.RIGHT * ((size.x * 0.5f) - GetCapsuleRadius());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float2 GetCapsuleBoxSize()
        {
            // This is the straight middle part between the two end circles. For size (4, 2) it is
            // (2, 2). It is only non-negative while size.x >= size.y.
            return new float2(size.x - GetCapsuleDiameter(), size.y);
        }
    }
    
    /// <summary>
    /// When storing in container, do not use this directly, use id instead.
    /// </summary>
    [Serializable]
    public struct ColliderData : IEquatable<ColliderData>
    {
        public ColliderType type;

        /// <summary>
        /// 0 to 31
        /// </summary>
        public byte layer;

        /// <summary>
        /// Keep this for proper struct alignment.
        /// Some memcpy methods can actually read this field, so we keep
        /// it set to 0.
        /// </summary>
        private short __padding1;

        /// <summary>
        /// Keep this for proper struct alignment.
        /// Some memcpy methods can actually read this field, so we keep
        /// it set to 0.
        /// </summary>
        private int __padding2;

        /// <summary>
        /// circle diameter == x, capsule size == x,y, box size == x,y
        /// </summary>
        public float2 size;

        public spinor rotation;

        /// <summary>
        /// All fields are zero here, including type and the padding.
        /// </summary>
        public static ColliderData none => new ColliderData();

        public ColliderData(ColliderType type, byte layer, float2 size, spinor rotation)
        {
            this.type = type;
            this.layer = layer;
            this.size = size;
            this.rotation = rotation;
            __padding1 = 0;
            __padding2 = 0;
        }

        public ColliderData(ColliderType type, byte layer, float2 size)
        {
            // Zeroing the whole struct first sets the padding and the rotation to their defaults
            // before the given fields are assigned.
            this = new ColliderData();
            this.type = type;
            this.layer = layer;
            this.size = size;
        }

        /// <summary>
        /// Exact comparison of type, layer, size and rotation. Use Approximate where float noise
        /// between runs is expected.
        /// </summary>
        public bool Equals(ColliderData other)
        {
            return this.type == other.type &&
                this.layer == other.layer &&
                this.size.Equals(other.size) &&
                this.rotation.Equals(other.rotation);
        }

        public bool Approximate(ColliderData other)
        {
            return this.type == other.type &&
                this.layer == other.layer &&
                FloatMath.Approximate(this.size, other.size) &&
                FloatMath.Approximate(this.rotation, other.rotation);
        }

        public override string ToString()
        {
            return $"Type: {type} Layer: {layer} Size: {size} Rot: {rotation.GetDegrees()}";
        }
    }
}
