/*
 * Holds a set of property values keyed by name, which can start as raw "{name:value,...}" text and
 * be turned into typed values later. OnDeserialize only checks and stores the braced text. Hookup
 * with a complex model then splits the text and converts each value using the matching value
 * property's type. Until that happens, OnSerialize returns the stored text unchanged and the
 * dictionary members see no entries. TryGetValue also looks in the complex's mix-in models and
 * base values; the indexer and the other dictionary members read only this instance's own entries.
 */
namespace Valsadex;
using static Valsadex.Serializer;
using System.Text;

using System.Diagnostics.CodeAnalysis;

public class PropertyValues : IDictionary<string, object?>, ICloneable, ICustomSerializable
{
	[Serializer.Exclude]
	private IComplexModel? complex;
	public IComplexModel? Complex => complex;

	object ICloneable.Clone()
	{
		// The clone takes any pending text, and copies entries only when no text is pending, but
		// not the complex, so the clone must be hooked up again before its text is parsed.
		var result = new PropertyValues{serialization = serialization};
		if(serialization is null && values != null)
			foreach(var entry in values) result.Add(entry);
		return result;
	}

	private string? serialization;
	internal PropertyValues Hookup(IComplexModel complex)
	{
		// Parsing runs only on the first hookup. Calling again with the same complex just returns
		// this, while a different complex throws a NullReferenceException, since the code throws
		// null.
		if(Complex is null)
		{
			this.complex = complex;
			if(!string.IsNullOrWhiteSpace(serialization))
			{
				// Skips the outer braces, so "{a:1,b:x}" is parsed as "a:1,b:x".
				var pos = new Str(serialization, 1, serialization!.Length-2);
				// Cleared before parsing so that OnSerialize rebuilds the text from the parsed
				// values from now on.
				serialization = null;
				while(pos.Length > 0)
				{
					var(kvp, rest) = pos.Separate(',');
					pos = rest;
					var(name, value) = kvp.Separate(':');
					var property = Complex.ValueProperties.GetSingle(p => p.Name == name);
					// Enumeration values stay as their text, class types are deserialized into
					// their runtime type, and primitives map to a runtime type, e.g. integer to
					// int and date to DateOnly.
					var convertedValue = property.Type switch
					{
						EnumerationModel => value,
						ClassModel c => Serializer.Deserialize(c.RuntimeType, value),
						Keywords.primitives p => Serializer.Deserialize(p switch
						{
							Keywords.primitives.text => typeof(string),
							Keywords.primitives.boolean => typeof(bool),
							Keywords.primitives.character => typeof(char),
							Keywords.primitives.integer => typeof(int),
							Keywords.primitives.guid => typeof(Guid),
							Keywords.primitives.@decimal => typeof(decimal),
							Keywords.primitives.real => typeof(double),
							Keywords.primitives.date => typeof(DateOnly),
							Keywords.primitives.datetime => typeof(DateTimeOffset),
							Keywords.primitives.time => typeof(TimeSpan),								
							_ => throw new NotSupportedException()
						}, value),
						_=> throw new NotImplementedException($"{property.Type}")
					};
					(this.values ??= new()).Add(name.ToString(), convertedValue);
				}
			}
		}
		else if(Complex != complex) throw null;

		return this;
	}

	public override string ToString()
	{
		var result = new StringBuilder().Append('{');
		if(values != null) foreach(var entry in values)
		{
			// Only the opening brace has been written before the first entry, so a length above 1
			// means a separator is needed.
			if(result.Length > 1) result.Append(", ");
			result.Append(entry.Key).Append(':').Append(' ').Append(entry.Value);
		}
		result.Append('}');
		// A missing complex shows as "<>", e.g. "<>{a: 1}".
		result.Insert(0, Complex?.ToString() ?? "<>");
		return result.ToString();
	}

	void ICustomSerializable.OnDeserialize(string serialization)
	{
		if(string.IsNullOrWhiteSpace(serialization)) return;
		// Empty or whitespace text leaves the instance unchanged; anything else must be wrapped in
		// braces.
		if(serialization[0]!= '{' || serialization[^1]!='}')
			throw new ArgumentException($"'{serialization}' is not a valid set of PropertyValues");
		this.serialization = serialization;
	}

	string? ICustomSerializable.OnSerialize()
	{
		if(serialization is not null) return serialization; // not hooked up yet
		// An empty set serializes to null rather than "{}".
		if(Count == 0) return null;
		var result = new StringBuilder().Append('{');
		foreach(var entry in values!)
		{
			if(result.Length > 1) result.Append(',');
			result.Append(entry.Key).Append(':').Append(Serializer.Serialize(entry.Value));
		}
		return result.Append('}').ToString();
	}
	#region IDictionary<string,object> implementation

	/// <summary>
	/// Created on the first write; null stands for an empty set.
	/// </summary>
	private Dictionary<string, Object?>? values;
	public object? this[string key] 
		{get => values?[key]; set => (values ?? (values = new())) [key] = value;}
	public ICollection<string> Keys => 
		values?.Keys ?? (ICollection<string>)[];
	public ICollection<object?> Values =>  
		values?.Values ?? (ICollection<object?>)[];
	public int Count => values?.Count ?? 0;
	public bool IsReadOnly => false;
	public void Add(string key, object? value) => 
		(values ?? (values = new())).Add(key, value);
	public void Add(KeyValuePair<string, object?> item) => 
		((ICollection<KeyValuePair<string, object?>>)(values ?? (values = new()))).Add(item);
	public void Clear() => values?.Clear();
	public bool Contains(KeyValuePair<string, object?> item) => 
		values?.Contains(item) ?? false;
	public bool ContainsKey(string key) => 
		values?.ContainsKey(key) ?? false;
	public void CopyTo(KeyValuePair<string, object?>[] array, int arrayIndex) =>
		((ICollection<KeyValuePair<string, object?>>?)values)?.CopyTo(array, arrayIndex);
	public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => values?.GetEnumerator()??Enumerable.Empty<KeyValuePair<string, object?>>().GetEnumerator();
	public bool Remove(string key) => values?.Remove(key) ?? false;
	public bool Remove(KeyValuePair<string, object?> item) => ((ICollection<KeyValuePair<string, object?>>?)values)?.Remove(item) ?? false;
	public bool TryGetValue(string key, [MaybeNullWhen(false)] out object? value)
	{
		value = null;
		// Lookup order is own entries, then each mix-in model, then the base's values.
		if(values is null && Complex is null) return false;
		else if(values?.TryGetValue(key, out value) == true) return true;
		foreach(var c in Complex!.GetAllMixInModels(null)) 
			if(c.TryGetValue(key, out value)) return true;
		return Complex!.Base?.Values.TryGetValue(key, out value) ?? false; // As an exception, if we don't call Hookup then Complex will be null
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => ((System.Collections.IEnumerable?)values)?.GetEnumerator() ?? Enumerable.Empty<object?>().GetEnumerator();
	#endregion
}
