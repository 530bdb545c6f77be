/*
 * Serializable description of one physics body: motion and sleep flags, mass, drag and friction,
 * one collision shape and a list of trigger shapes.
 */
using System;
using AldeTec.Collision;
using GGUtil.Misc;

namespace AldeTec {
    [Serializable]
    public struct PhysicsEntityDesc {
        public bool isKinematic;

        public float invMass;
        public float drag;

        public float friction;
        public bool isSleepable;

        public ColliderData collisionData;

        public ValueTypeList4<ColliderData> triggerDatas;

        /// <summary>
        /// Uses the same test as GetCreateEntityDesc when it decides whether to add a
        /// GridEntryComp.
        /// </summary>
        internal bool hasGridComp
            => triggerDatas.Count != 0 || collisionData.type != ColliderType.None;
    }
}
