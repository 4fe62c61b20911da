// Stand-in for the maker's Think.Reflection library (not to be had): the type helpers that src calls.
using System;
using System.Linq;
using System.Reflection;

namespace Think.Reflection
{
    public static class ReflectionHelper
    {
        public static bool IsNullableType(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        public static bool ImplementsInterface(this Type type, Type interfaceType)
        {
            return type.GetInterfaces().Any(i => i == interfaceType || (i.IsGenericType && i.GetGenericTypeDefinition() == interfaceType));
        }

        public static Type GetTypeImplementingInterface(this Assembly assembly, string fullName, Type interfaceType)
        {
            var type = assembly.GetType(fullName);
            return type != null && interfaceType.IsAssignableFrom(type) ? type : null;
        }

        public static string ToGenericTypeString(this Type type)
        {
            if (type.IsArray)
                return type.GetElementType().ToGenericTypeString() + "[" + new string(',', type.GetArrayRank() - 1) + "]";

            if (type.IsGenericParameter)
                return type.Name;

            var name = (type.IsNested ? type.DeclaringType.ToGenericTypeString() + "." : type.Namespace == null ? "global::" : type.Namespace + ".") + type.Name.Split('`')[0];

            if (!type.IsGenericType)
                return name;

            return name + "<" + String.Join(", ", type.GetGenericArguments().Select(a => a.ToGenericTypeString())) + ">";
        }
    }
}
