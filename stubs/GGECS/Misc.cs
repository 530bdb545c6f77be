// Replaces the maker's entity-component-system GGECS: small helpers (prefab component lookup, the checksum tracer
// handle of Burst jobs) and the GGECS.Management namespace. Written from the callers in src/.
using System.Collections.Generic;
using UnityEngine;

namespace GGECS
{
    public static class ECSUtil
    {
        /// <summary>The T components of the prefab object and all its children, inactive ones included.</summary>
        public static IEnumerable<T> GetComponentsInPrefab<T>(GameObject prefab) where T : Component
        {
            var results = new List<T>();
            if (prefab != null)
                prefab.GetComponentsInChildren(true, results);
            return results;
        }
    }
}

namespace GGECS.GGDebug
{
    /// <summary>Handle to the checksum tracer of Burst jobs; tracing is not done here (it carries nothing).</summary>
    public struct ChecksumBurstTracerHelper
    {
        public static ChecksumBurstTracerHelper Get() => default;
    }
}

namespace GGECS.Management
{
    /// <summary>
    /// Placeholder: src/ imports GGECS.Management (RayCastUtil.cs) but uses nothing from it; this type only makes
    /// the namespace exist.
    /// </summary>
    public static class ManagementNamespacePlaceholder
    {
    }
}
