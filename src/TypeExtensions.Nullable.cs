/*
 * Detects Nullable<T> by comparing a generic type's name and assembly with those of int?.
 */
using System;

namespace Valsadex;
public static partial class TypeExtensions {
	private static readonly Type nullableInt = typeof(int?);

	public static bool IsNullable(this Type type) {
		return type.IsGenericType && type.Name == nullableInt.Name && type.Assembly == nullableInt.Assembly;
	}
}
