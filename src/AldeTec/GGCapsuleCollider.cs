/*
 * Capsule counterpart of the box collider, converting size, layer and rotation to and from
 * ColliderData. Its rotation field is private, so Unity does not serialize it and it changes only
 * through SetColliderData. Size is replaced only when an axis differs beyond an approximate
 * comparison.
 */
using AldeTec.Collision;
using GGUtil;
using GGUtil.Math;
using UnityEngine;

namespace AldeTec.Unity
{
    public class GGCapsuleCollider : GGColliderBase
    {
        public Vector2 size = Vector2.one;
        private spinor rotation = spinor.identity;
        
        public bool isTrigger;

        public override bool forCollision => !isTrigger;

        public override ColliderData GetColliderData()
        {
            return new ColliderData(ColliderType.Capsule, (byte)gameObject.layer, size, rotation);
        }

        internal override void SetColliderData(ColliderData colliderData, bool isTrigger)
        {
            gameObject.layer = colliderData.layer;
            this.isTrigger = isTrigger;

            float x = colliderData.size.x, y = colliderData.size.y;
            if (!GGUtil.Math.MathUtil.Approximate(x, size.x) || !GGUtil.Math.MathUtil.Approximate(y, size.y))
            {
                size = new Vector2(x, y);
            }
            rotation = colliderData.rotation;
        }
    }
}
