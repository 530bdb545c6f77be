// Replaces the maker's utility library GGUtil (namespace GGUtil): editor attributes, the transform-change callback
// and the float2 -> Vector2 conversion. Written from the callers in src/.
using System;
using Unity.Mathematics;
using UnityEngine;

namespace GGUtil
{
    /// <summary>Inspector hint: the field is shown as the inverse of the named quantity (GGRigidBody: [Inverse("Mass")]).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class InverseAttribute : Attribute
    {
        private readonly string _name;

        public InverseAttribute(string name)
        {
            _name = name;
        }
    }

    /// <summary>Inspector hint: the field is read-only while the named condition member is true.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ReadOnlyIfAttribute : Attribute
    {
        private readonly string _condition;

        public ReadOnlyIfAttribute(string condition)
        {
            _condition = condition;
        }
    }

    /// <summary>Marks an interface whose implementations are checked for Burst compatibility. No effect here.</summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class BurstVerifiableAttribute : Attribute
    {
    }

    /// <summary>Called when the Unity transform of the component's GameObject has changed.</summary>
    public interface IUnityTransformChangedHandler
    {
        void OnUnityTransformChanged();
    }

    public static class Float2Extensions
    {
        public static Vector2 AsVector2(this float2 v)
        {
            return new Vector2(v.x, v.y);
        }
    }
}
