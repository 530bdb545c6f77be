/*
 * Unity component that describes a box collider and converts it to and from ColliderData.
 * GetColliderData packs the box type, the GameObject layer, size and rotation. SetColliderData
 * writes them back, and replaces size only when either axis differs beyond an approximate
 * comparison.
 */
using AldeTec.Collision;
using GGUtil;
using GGUtil.Math;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

namespace AldeTec.Unity
{
    public class GGBoxCollider : GGColliderBase
    {
        public Vector2 size = Vector2.one;
        
        [FormerlySerializedAs("rotationDegrees")]
        [Tooltip("In Degrees")]
        public spinor rotation = spinor.identity;

        public bool isTrigger;

        /// <summary>
        /// A trigger box reports false here, and the base class uses that to move it between the
        /// body's trigger and collision sets.
        /// </summary>
        public override bool forCollision => !isTrigger;

        public override ColliderData GetColliderData()
        {
            return new ColliderData(ColliderType.Box, (byte)gameObject.layer, size, rotation);
        }

        internal override void SetColliderData(ColliderData colliderData, bool isTrigger)
        {
            gameObject.layer = colliderData.layer;
            this.isTrigger = isTrigger;

            float x = colliderData.size.x, y = colliderData.size.y;
            if (!MathUtil.Approximate(x, size.x) || !MathUtil.Approximate(y, size.y))
            {
                size = new float2(x, y);
            }
            rotation = colliderData.rotation;
        }
    }
}
