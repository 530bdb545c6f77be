// Replaces the maker's utility library GGUtil (namespace GGUtil.GGDebug): the layer-dropdown inspector attribute.
using System;

namespace GGUtil.GGDebug
{
    /// <summary>Inspector hint: an int field holding a Unity layer is edited with a layer dropdown. No effect here.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class LayerDropdownAttribute : Attribute
    {
    }
}
