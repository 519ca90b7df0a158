/*
 * Reflection helpers. They test inheritance along the base-class chain, including open generic
 * definitions, and gather fields across base types. They also resolve the InteractivityAttribute
 * for a type, treating delegate types as excluded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Valsadex
{
    public static partial class TypeExtensions
    {
        /// <summary>
        /// Delegate types, including Action and Func definitions up to the listed arities, are
        /// matched either directly or by generic definition.
        /// </summary>
        private static readonly HashSet<Type> excludedTypes = new HashSet<Type> {
            typeof(Delegate), typeof(MulticastDelegate),
            typeof(Action), typeof(Action<>), typeof(Action<, >), typeof(Action<, , >), typeof(Action<, , , >),
            typeof(Func<>), typeof(Func<, >), typeof(Func<, , >), typeof(Func<, , , >), typeof(Func<, , , , >),
        };
        public static bool IsA(this object obj, Type type) => obj.GetType().IsOrInheritsFrom(type);
        public static bool IsOrInheritsFrom(this Type type, Type other) {
            // Walks base classes only, not interfaces. For example, List<int> matches
            // typeof(List<>) through its generic definition.
            for (; type is not null; type = type.GetTypeInfo().BaseType)
                if (type == other || type.IsGenericType && other.IsGenericTypeDefinition && type.GetGenericTypeDefinition() == other)
                    return true;
            return false;
        }
        public static bool IsOrInheritsFrom<T>(this Type type) => type.IsOrInheritsFrom(typeof(T));
        /// <summary>
        /// String is ruled out even though it implements IEnumerable.
        /// </summary>
        public static bool IsEnumerable(this Type type) => type != typeof(string) && type.GetInterfaces().Contains(typeof(IEnumerable));

        /// <summary>
        /// The recursion ends when BaseType becomes null, which yields an empty array.
        /// </summary>
        public static IEnumerable<FieldInfo> GetAllRuntimeFields(this Type type) => type is null ? new FieldInfo[0] : type.GetRuntimeFields().Concat(type.BaseType.GetAllRuntimeFields());

        /// <summary>
        /// Item subtypes are returned as they are; other generic types give their first argument,
        /// so List&lt;Link&lt;Profile&gt;&gt; yields Link&lt;Profile&gt;.
        /// </summary>
        public static Type GetTargetType(this Type type) => type.IsOrInheritsFrom<Item>() ? type : type.IsGenericType ? type.GenericTypeArguments[0] : type;

        public static InteractivityAttribute GetTargetInteractivity(this Type type)
            => (excludedTypes.Contains(type) || type.IsGenericType && excludedTypes.Contains(type.GetGenericTypeDefinition()))
                ? new(Importance.excluded) : type.GetTargetType().GetCustomAttribute<InteractivityAttribute>();

        /// <summary>
        /// Collects public instance fields declared on each class, ordered from the topmost base
        /// class down to this type.
        /// </summary>
        public static FieldInfo[] GetFieldsBaseFirst(this Type type) 
            => type.BaseType != typeof(object) ? type.BaseType.GetFieldsBaseFirst()
                .Concat(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)).ToArray()
                : type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
    }
}
