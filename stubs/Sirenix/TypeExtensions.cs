// Stand-in for Odin's Sirenix.Utilities: only TypeExtensions.GetNiceName, as GGPhysics calls it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sirenix.Utilities
{
    public static class TypeExtensions
    {
        private static readonly Dictionary<Type, string> s_aliases = new Dictionary<Type, string>
        {
            { typeof(bool), "bool" }, { typeof(byte), "byte" }, { typeof(sbyte), "sbyte" }, { typeof(char), "char" },
            { typeof(short), "short" }, { typeof(ushort), "ushort" }, { typeof(int), "int" }, { typeof(uint), "uint" },
            { typeof(long), "long" }, { typeof(ulong), "ulong" }, { typeof(float), "float" }, { typeof(double), "double" },
            { typeof(decimal), "decimal" }, { typeof(string), "string" }, { typeof(object), "object" }, { typeof(void), "void" },
        };

        // A readable name without namespace: "int", "Foo", "List<int>", "Dictionary<string, Foo>", "Foo[]".
        public static string GetNiceName(this Type type)
        {
            if (type.IsArray)
                return type.GetElementType().GetNiceName() + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            if (s_aliases.TryGetValue(type, out var alias))
                return alias;
            if (!type.IsGenericType)
                return type.Name;
            string name = type.Name;
            int tick = name.IndexOf('`');
            if (tick >= 0)
                name = name.Substring(0, tick);
            return name + "<" + string.Join(", ", type.GetGenericArguments().Select(GetNiceName)) + ">";
        }
    }
}
