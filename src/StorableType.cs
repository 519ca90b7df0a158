/*
 * Wraps a CLR type derived from Item as a storable item that is identified by the type's full
 * name. On load, IdentityDeserialize turns the stored identity text back into a Type through
 * TypeFromText. TypeFromText searches the loaded assemblies through a shared cache and rebuilds
 * generic types recursively from their bracketed arguments; if that fails, the static TypeResolve
 * handler is asked. Flag properties read the runtime type's base classes and attributes, and
 * EnumType pins the type to an enum and turns the auto flags off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Valsadex;

public class StorableType : Item
{
	[Serializer.ExcludeAttribute] protected Type type;
	[Interactivity(Importance.additional)]
	public Type RuntimeType { get { return type; } }

	public StorableType(Type type, Item parent, StorableType itemType) : base(parent, itemType)
	{
		// Any type not assignable to Item is rejected. The parameterless constructor leaves type
		// null until IdentityDeserialize sets it.
		if (!typeof(Item).GetTypeInfo().IsAssignableFrom(type.GetTypeInfo())) throw new ArgumentException(type.FullName + " does not inherit from " + typeof(Item).FullName, nameof(type));
		this.type = type;
	}
	public StorableType()
	{
	}
	public override string Identity => RuntimeType.FullName;
	/// <summary> Identity + generic arguments </summary>
	[Interactivity(Importance.additional)]
	public virtual string TypeName => RuntimeType.FullName;
	[Interactivity(Importance.promoted)]
	public virtual string Caption
	{
		get
		{
			// Without an interactivity caption, "Ns.Order`1" becomes "Order". When the stored name
			// differs from Identity, the stored short name is appended in braces; a null stored
			// name appends nothing.
			return RuntimeType?.GetTargetInteractivity()?.Caption ?? TypeName.Split(',', '`').First().Split('.').Last() + ((StoredTypeName?.Equals(Identity) ?? true) ? string.Empty : " {" + StoredCaption + "}");
		}
		set => throw new NotSupportedException();
	}
	[Interactivity(Importance.additional)]
	public string StoredCaption => StoredTypeName?.Split(',', '`').First().Split('.').Last();
	public virtual bool IsAutoIdentified => RuntimeType.IsOrInheritsFrom<AutoIdentifiedItem>() || RuntimeType.IsDefined(typeof(IsAutoIdentifiedAttribute));
	public virtual bool IsAutoIncremented => RuntimeType.IsOrInheritsFrom<AutoIncrementedItem>();
	/// <summary>
	/// A null identity starts numbering at 1; otherwise the text must parse as an int, so "41"
	/// gives Id 42.
	/// </summary>
	public virtual void AutoIncrementIdentity(Item item, string identity) => ((AutoIncrementedItem)item).Id = identity == null ? 1 : int.Parse(identity) + 1;
	public virtual bool IsAutoSorted => RuntimeType.IsOrInheritsFrom<AutoSortedItem>();
	public virtual bool NoConcurrencyCheck => RuntimeType.IsDefined(typeof(NoConcurrencyCheckAttribute));
	/// <summary>
	/// A type without a concurrency check also skips read isolation.
	/// </summary>
	public virtual bool NoReadIsolation => NoConcurrencyCheck || RuntimeType.IsDefined(typeof(NoReadIsolationAttribute));
	public static event Func<string, Type> TypeResolve;
	[Interactivity(Importance.additional)]
	public string StoredTypeName => ReadItem?.Identity;

	public static Type TypeFromText(string text)
	{
		try
		{
			var backtickPosition = text.IndexOf('`');
			if (backtickPosition == -1) return GetType(text);
			// For "Ns.Pair`2[[A],[B]]" the pieces are "Ns.Pair`2", "A" and "B", and the count
			// after the backtick is 2.
			var generic = text.Split(["[[", "],[", "]]"], StringSplitOptions.RemoveEmptyEntries);
			var definition = GetType(text) ?? GetType(generic[0]) ?? throw new NotSupportedException("Could not make a generic type from '" + text + "'");
			if (generic.Length < 2 || !definition.GetTypeInfo().IsGenericTypeDefinition) return definition;
			var countText = generic.First();
			var count = int.Parse(countText.Substring(backtickPosition + 1, countText.Length - (backtickPosition + 1)));
			var arguments = new Type[count];
			for (var c = 0; c < count; ++c)
			{
				arguments[c] = TypeFromText(generic[c + 1]);
				if (arguments[c] == null) throw new NotSupportedException("Could not make a generic type argument from '" + generic[c + 1] + "'");
			}
			return definition.MakeGenericType(arguments);
		}
		catch (Exception) when (TypeResolve != null) { return null; }
	}
	private static readonly IDictionary<string, Type> typesCache = new ConcurrentDictionary<string, Type>();
	private static Type GetType(string fullName)
	{
		if (!typesCache.TryGetValue(fullName, out var type))
		{
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				var result = assembly.GetType(fullName);
				if (result != null)
				{
					type = result;
					break;
				}
			}
			// Only hits are cached, so a name that is not found is searched again on every call.
			if (type != null) // an assembly loaded later may define it
				typesCache[fullName] = type;
		}
		return type;
	}
	protected internal override void IdentityDeserialize(string identity)
	{
		type = TypeFromText(identity) ?? (TypeResolve?.Invoke(identity));
		if (RuntimeType == null) throw new NotSupportedException("Could not make a type from '" + identity + "'");
	}
}

public class EnumType<E> : StorableType where E : Enum, new()
{
	public EnumType()
	{
		type = typeof(E);
	}
	public override bool IsAutoIdentified => false;
	public override bool IsAutoIncremented => false;
	public override bool IsAutoSorted => false;
	public E CreateInstance() => new();
	public object Parse(string value) => Enum.Parse(type, value);
	public string GetName(object value) => Enum.GetName(type, value);
	public string[] GetNames() => Enum.GetNames(type);
}
