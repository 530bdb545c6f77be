    /*
     * Circle collider that stores a radius but exchanges a diameter through ColliderData. For
     * example, a radius of 0.5 is sent as 1, and a size.x of 1 coming back becomes a radius of
     * 0.5. The radius is replaced only when it differs beyond an approximate comparison.
     */
    using AldeTec.Collision;
    using GGUtil;
    using GGUtil.Math;
    using UnityEngine;

namespace AldeTec.Unity
{
    public class GGCircleCollider : GGColliderBase
    {
        public float radius = 0.5f;
        private spinor rotation = spinor.identity;
        
        public bool isTrigger;

        public override bool forCollision => !isTrigger;

        public override ColliderData GetColliderData()
        {
            return new ColliderData(ColliderType.Circle, (byte)gameObject.layer, radius * 2f, rotation);
        }

        internal override void SetColliderData(ColliderData colliderData, bool isTrigger)
        {
            gameObject.layer = colliderData.layer;
            this.isTrigger = isTrigger;

            float x = colliderData.size.x / 2f;
            if (!GGUtil.Math.MathUtil.Approximate(x, radius))
            {
                radius = x;
            }
            rotation = colliderData.rotation;
        }
    }
}
