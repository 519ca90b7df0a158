/*
 * Records where an owned instance sits: the owning complex, a field name and an optional key that
 * is a list index or a map key. LookupValue and SetValue use the key to reach into a list or
 * dictionary held in that field, or use the field itself when there is no key. Initialize walks a
 * class field's value and stamps each contained Instance with its ownership. When asked, it
 * recurses into nested instance values.
 */
using static Valsadex.Serializer;

namespace Valsadex;

public struct Ownership
{
	public IComplex? Owner;
	public string? FieldName;
	/// <summary>
	/// One slot serves both ListIndex and MapKey. Any non-null key marks the ownership as keyed,
	/// and index 0 counts too because it is stored boxed.
	/// </summary>
	private object? key;

	/// <summary>
	/// Unboxing throws when the key is null or is not an int.
	/// </summary>
	public int ListIndex { readonly get => (int)key!; set => key = value; }
	public object? MapKey { readonly get => key; set => key = value; }

	public readonly bool IsKeyed => key != null;

	public readonly object? Key => key;

	/// <summary>
	/// Gets a single string that represents this ownership.
	/// </summary>
	public readonly string? Lookup => FieldName != null ? IsKeyed ? $"{FieldName}[{key}]" : FieldName : null;

	public readonly Field? GetField() 
		=> Owner!.ComplexModel.GetField( FieldName! );

	/// <summary>
	/// A field captioned "Items" with key 2 gives "Items[2]".
	/// </summary>
	public readonly string? GetLookupCaption()
		=> FieldName != null
		? GetField() is var field && IsKeyed
		? $"{field!.Caption}[{key}]"
		: field!.Caption
		: null;

	/// <summary>
	/// With no field name, the owner itself is the value. A keyed ownership indexes into the list
	/// or dictionary stored in the field.
	/// </summary>
	public readonly object? LookupValue() 
		=> FieldName == null
		? (object?)Owner
		: Owner!.SafeGet( FieldName ) is var value && IsKeyed
		? value switch
		{
			System.Collections.IList list => list[ListIndex],
			System.Collections.IDictionary dict => dict[MapKey!],
			_ => throw new BugException( key!.GetType()!.FullName! )
		}
		: value;

	public readonly void SetValue( object? value )
	{
		if (Owner == null)
			throw new NotSupportedException( "Setting an owned value without an owner." );
		if (FieldName == null)
			throw new NotSupportedException( "Setting an owned value without a field name." );

		if (IsKeyed)
		{
			// The var pattern always matches, so a null field value reaches the default branch and
			// throws.
			if (Owner.SafeGet( FieldName ) is var collection)
				switch (collection)
				{
					case System.Collections.IList list:
						list[ListIndex] = value;
						break;
					case System.Collections.IDictionary dict:
						dict[MapKey!] = value;
						break;
					default:
						throw new BugException( key!.GetType()!.FullName! );
				}
		}
		else
			Owner.SetValue( FieldName, value );
	}

	/// <summary>
	/// Builds an unkeyed ownership, so (owner, "Items") has a Lookup of "Items".
	/// </summary>
	public static implicit operator Ownership( (IComplex? owner, string fieldName) ownership )
		=> new Ownership { Owner = ownership.owner, FieldName = ownership.fieldName, key = null };

	public static object? Initialize( IComplex owner, Field field, object? value, bool recurse = false )
	{
		void Recurse( Instance instance )
		{
			if (!recurse)
				return;

			foreach (var kv in instance.Values)
				if (kv.Value is Instance or IList<Instance> or System.Collections.IDictionary)
					Initialize( instance, instance.ComplexModel.GetField( kv.Key )!, kv.Value, true );
		}

		if (field is ClassField)
		{
			if (value is Instance singleton)
			{
				singleton.Ownership = (owner, field.Name);
				Recurse( singleton );
			}
			else if (value is IList<Instance> list)
			{
				// List indices follow enumeration order, starting at 0.
				int listIndex = 0;
				foreach (var item in list)
				{
					item.Ownership = new Ownership
					{
						Owner = owner,
						FieldName = field.Name,
						ListIndex = listIndex++
					};
					Recurse( item );
				}
			}
			else if (value is System.Collections.IDictionary dictionary)
			{
				foreach (var o in dictionary)
				{
					// The loop stops at the first element that is not a DictionaryEntry, or whose
					// value is neither an Instance nor null. Entries with null values are skipped.
					if (o is not System.Collections.DictionaryEntry entry)
						break;
					if (entry.Value is Instance instance)
					{
						instance.Ownership = new Ownership
						{
							Owner = owner,
							FieldName = field.Name,
							MapKey = entry.Key
						};
						Recurse( instance );
					}
					else
						if (entry.Value != null)
						break;
				}
			}
			else if (value != null)
				throw new BugException( value.GetType().FullName! );
		}
		// The value comes back unchanged; only the Ownership of the contained instances is set.
		return value;
	}
}
