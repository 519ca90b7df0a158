/*
 * Converts objects to a brace-and-bracket text form and back. DoSerialize tries these in turn: an
 * object's own OnSerialize, the shared per-type converter table, generic dictionaries, sequences,
 * enums, and finally the instance fields that GetAccessors returns. Each field accessor writes
 * itself as "name:value". Deserialize(Type, string) follows the same order through the table,
 * custom types, nullables, "{...}" objects and "[...]" sequences, and fills objects by matching
 * member names in the text against accessors. The converter table can be extended with Register,
 * and while any InvalidValueCapturer is undisposed, bad or unknown members are recorded in
 * Captures instead of throwing.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Valsadex;

/// <summary>
/// Serializer to serialize and deserialize any type of class, struct or enum.
/// </summary>
public static class Serializer
{
    /// <summary>
    /// Indentation added for each nesting level. It is written after a newline when
    /// EnumerateAndSerialize wraps a long sequence.
    /// </summary>
    private const string Indentation = "  ";
    /// <summary>
    /// Shared, settable threshold for the running line length in EnumerateAndSerialize. Once the
    /// length exceeds it, the next element starts on a new indented line.
    /// </summary>
    public static int BreakLinesAt = 132;

    #region Stream extensions

    /// <summary>
    /// Reads the whole stream from position 0, not from the current position, and decodes it as
    /// UTF-8. The stream must therefore support Position and Length.
    /// </summary>
    public static T Deserialize<T>(this Stream stream) where T : new()
    {
        var prevStreamPos = stream.Position;
        stream.Position = 0;
        try
        {
            var buffer = new byte[stream.Length];
            stream.ReadExactly(buffer, 0, buffer.Length);
            return Deserialize<T>
            (Encoding.UTF8.GetString(buffer));
        }
        finally
        {
            // Restores the caller's position even when reading or deserializing throws, so the
            // stream is left as it was found.
            stream.Position = prevStreamPos;
        }
    }

    #endregion Stream extensions

    #region Object extensions

    public static MemoryStream SerializeToMemoryStream(this object obj) =>
        new(Encoding.UTF8.GetBytes(Serialize(obj)));

    /// <summary>
    /// With a null path, the combined path is just filename, resolved against the current
    /// directory.
    /// </summary>
    public static void SerializeToFile(this object obj, string filename, string? path = null) => File.WriteAllText(Path.Combine(path ?? string.Empty, filename), Serialize(obj));

    #endregion Object extensions

    #region Serialization

    /// <summary>
    /// Returns null, despite the non-nullable signature, whenever nothing is produced, as for an
    /// empty collection. Top-level sequences already count one indentation level when wrapping
    /// lines.
    /// </summary>
    public static string Serialize(this object value) => DoSerialize(value, Indentation) is { } result && !string.IsNullOrWhiteSpace(result) ? result : null!;

    #endregion Serialization

    #region Map

    /// <summary>
    /// Backing field for Map, created on first use.
    /// </summary>
    private static IDictionary<Type, (Func<object, string> serialize, Func<string, object> deserialize)>? map;

    /// <summary>
    /// Converter pairs keyed by exact runtime type, used in both directions. Quoted forms (char,
    /// DateTime, DateTimeOffset, TimeSpan, string) are read back by dropping the first and last
    /// character. For example, the string a"b is written as "a\"b" and read back as a"b. DateOnly,
    /// numbers, Type, Version and Guid are written unquoted.
    /// </summary>
    private static IDictionary<Type, (Func<object, string> serialize, Func<string, object> deserialize)> Map => map ??=
        new ConcurrentDictionary<Type, (Func<object, string>, Func<string, object>)>
        {
            // bool.ToString gives "True" or "False", which bool.Parse reads back.
            [typeof(bool)] = (b => b.ToString()!, s => bool.Parse(s)),
            [typeof(char)] = (c => $"\"{c}\"", s => char.Parse(s[1..^1])),
            [typeof(byte)] = (b => ((byte)b).ToString(CultureInfo.InvariantCulture), s => byte.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(sbyte)] = (s => ((sbyte)s).ToString(CultureInfo.InvariantCulture), s => sbyte.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(short)] = (s => ((short)s).ToString(CultureInfo.InvariantCulture), s => short.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(ushort)] = (u => ((ushort)u).ToString(CultureInfo.InvariantCulture), s => ushort.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(int)] = (i => ((int)i).ToString(CultureInfo.InvariantCulture), s => int.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(uint)] = (u => ((uint)u).ToString(CultureInfo.InvariantCulture), s => uint.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(long)] = (l => ((long)l).ToString(CultureInfo.InvariantCulture), s => long.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(ulong)] = (u => ((ulong)u).ToString(CultureInfo.InvariantCulture), s => ulong.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(float)] = (f => ((float)f).ToString(CultureInfo.InvariantCulture), s => float.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(double)] = (d => ((double)d).ToString(CultureInfo.InvariantCulture), s => double.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(decimal)] = (d => ((decimal)d).ToString(CultureInfo.InvariantCulture), s => decimal.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(DateOnly)] = (d => $"{d:o}", s => DateOnly.ParseExact(s, "o", CultureInfo.InvariantCulture)),
            [typeof(DateTime)] = (d => $"\"{d:o}\"", s => DateTime.ParseExact(s[1..^1], "o", CultureInfo.InvariantCulture)),
            [typeof(DateTimeOffset)] = (d => $"\"{d:o}\"", s => DateTimeOffset.ParseExact(s[1..^1], "o", CultureInfo.InvariantCulture)),
            [typeof(TimeSpan)] = (t => "\"" + ((TimeSpan)t).ToString("c", CultureInfo.InvariantCulture) + "\"", s => TimeSpan.Parse(s[1..^1], CultureInfo.InvariantCulture)),
            [typeof(Type)] = (t => ((Type)t).AssemblyQualifiedName!, s => Type.GetType(s)!),
            [typeof(Version)] = (v => v.ToString()!, s => Version.Parse(s)),
            [typeof(Guid)] = (g => g.ToString()!, s => Guid.Parse(s)),
            [typeof(string)] = (s => "\"" + ((string)s).Replace("\"", "\\\"") + "\"", s => s[1..^1].Replace("\\\"", "\"")),
        };

    /// <summary>
    /// Adds a converter pair used by both DoSerialize and Deserialize, matched only on the exact
    /// type. Adding a type already in the table, such as int, throws from the dictionary's Add.
    /// </summary>
    public static void Register(Type type, Func<object, string> serialize, Func<string, object> deserialize)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(serialize);
        ArgumentNullException.ThrowIfNull(deserialize);
        Map.Add(type, (serialize, deserialize));
    }

    #endregion Map

    #region Serialize

    /// <summary>
    /// On a field or property, that member is skipped. On a class or struct, every field declared
    /// with that type is skipped, because GetAccessors checks with inheritance.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event, AllowMultiple = false, Inherited = true)]
    public sealed class ExcludeAttribute : Attribute;

    /// <summary>
    /// Makes an enumerable type serialize as an object of its fields instead of as a "[...]"
    /// sequence.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
    public sealed class SerializeAsObjectAttribute : Attribute;

    /// <summary>
    /// Returns null for a null value, for a dictionary whose values are all null, and for an empty
    /// sequence. Callers treat that null as "write nothing". The order of the checks below decides
    /// which form a value gets.
    /// </summary>
    private static string? DoSerialize(object? value, string indentation)
    {
        if (value == null) return null!;

        // this is done before looking for IDictionary and IEnumerable
        if (value is ICustomSerializable customSerializable) return customSerializable.OnSerialize();

        var valueType = value.GetType();

        // The table is checked before the IEnumerable test, so a string is written as a quoted
        // string rather than as a sequence of chars.
        if (Map.TryGetValue(valueType, out var tuple)) return tuple.serialize(value);

        // Only types whose name contains "Dictionary`2" take this path. Entries with null values
        // are dropped, and keys go through Serialize, so string keys are quoted. For example,
        // {["a"]=1, ["b"]=null} gives { "a":1 }.
        if (value is System.Collections.IDictionary dictionary && valueType.Name.Contains("Dictionary`2"))
        {
            StringBuilder stringBuilder = new();
            foreach (var key in dictionary.Keys)
                if ((value = dictionary[key]) != null)
                    stringBuilder
                    .Append(stringBuilder.Length == 0
                        ? "{ " : ", ")
                    .Append(Serialize(key))
                    .Append(':')
                    .Append(Serialize(value));

            // A dictionary with no entries written yields null, like an empty sequence.
            return stringBuilder.Length == 0 ? null! : stringBuilder.Append(" }").ToString();
        }

        if (value is System.Collections.IEnumerable enumerable && value is not IVirtualMemberAccess && !valueType.IsDefined(typeof(SerializeAsObjectAttribute)))
        {
            // A throwaway enumerator tests for emptiness, so the sequence is enumerated a second
            // time below.
            if (!enumerable.GetEnumerator().MoveNext())
                return null!;
            // Nulls are kept as empty slots so that positions survive. For example, [1, null, 3]
            // gives "[ 1, , 3 ]", which Deserialize reads back as 1, null, 3 for a nullable item
            // type.
            return "[ " + string.Join(", ", EnumerateAndSerialize(enumerable, indentation, false)) + " ]";
        }

        // Written as the quoted enum name, which the enum branch of Deserialize unquotes and
        // parses.
        if (valueType.IsEnum)
            return $"\"{value}\"";

        Accessor[]? accessors = null;
        if (valueType.IsClass || valueType.IsValueType)
            accessors = GetAccessors(valueType.GetTypeInfo(), value, false).ToArray();

        if (accessors != null)
        {
            // Each accessor is an ICustomSerializable, so DoSerialize calls its OnSerialize and
            // gets "name:value". Null members are skipped, and an object with none left becomes
            // "{}".
            var elements = EnumerateAndSerialize(accessors, indentation, true);
            var result = string.Join(", ", elements);
            return string.IsNullOrWhiteSpace(result)
                ? "{}"
                : "{ " + result + " }";
        }
        throw new NotSupportedException("Serializing the type '" + valueType.AssemblyQualifiedName + "' is not supported");
    }

    /// <summary>
    /// Lazily serializes each item one level deeper. It keeps a running line length that starts at
    /// the indentation and adds each item plus 2 for ", ". For example, with BreakLinesAt 132,
    /// indentation 2 and 40-character items, the totals are 44, 86, 128 and then 170, so the fourth
    /// item gets a newline and indentation. The count then restarts and includes those inserted
    /// characters.
    /// </summary>
    private static IEnumerable<string> EnumerateAndSerialize(System.Collections.IEnumerable enumerable, string indentation, bool skipNulls)
    {
        var lineLength = indentation.Length;
        foreach (var item in enumerable)
        {
            var str = DoSerialize(item, indentation + Indentation);

            if (str == null)
            {
                if (skipNulls)
                    continue;
                else
                    str = string.Empty;
            }

            lineLength += str.Length + 2;

            if (lineLength > BreakLinesAt)
            {
                str = Environment.NewLine + indentation + str;
                lineLength = indentation.Length + str.Length + 2;
            }

            yield return str;
        }
    }

    // member accessors via any virtual members or else via all declared fields, incl. inherited,
    // which are not excluded and not backing fields of excluded properties
    public static IEnumerable<Accessor> GetAccessors(TypeInfo info, object obj, bool allAccessors)
    {
        // Objects that expose their own members supply their accessors directly. Serialization
        // asks only for members with non-null values, while deserialization (allAccessors true)
        // asks for all of them.
        if (obj is IVirtualMemberAccess virtualMembers)
            return allAccessors ? virtualMembers.GetAllAccessors() :
                virtualMembers.GetAccessorsForNotNullValues();

        // Checks a field's or property's declared type. A field typed as an interface or abstract
        // class is skipped even if it holds a concrete object.
        bool IsExcludedType(Type type) =>
            type.IsDefined(typeof(ExcludeAttribute), true) ||
            type.IsInterface || type.IsAbstract ||
            typeof(Delegate).IsAssignableFrom(type) ||
            typeof(System.Reflection.MemberInfo).IsAssignableFrom(type);

        // These are the excluded properties. They are used only to drop the auto-property backing
        // fields that belong to them.
        var props = info.DeclaredProperties.Where(p => p.IsDefined(typeof(ExcludeAttribute)) || IsExcludedType(p.PropertyType));

        // DeclaredFields includes private fields. A field sharing an event's name is that event's
        // backing delegate, so it is dropped.
        IEnumerable<Accessor> accessors = info.DeclaredFields
            .Where(f => !f.IsStatic && !f.IsDefined(typeof(ExcludeAttribute)) &&
                !info.DeclaredEvents.Any(e => e.Name == f.Name) && // no delegate fields
                !f.FieldType.IsDefined(typeof(ExcludeAttribute), true) &&
                !IsExcludedType(f.FieldType))
            .Select(f => new FieldAccessor(obj, f))
            .Where(fa => !fa.IsBackingField || !props.Any(p => p.Name == fa.MemberName));

        // Recurses up the base types, so derived fields come before base fields. A struct passes
        // through ValueType before reaching object.
        var baseType = info.BaseType!;
        if (baseType != typeof(object))
            accessors = accessors.Concat(GetAccessors(baseType.GetTypeInfo(), obj, allAccessors));

        return accessors;
    }

    #endregion Serialize

    #region Deserialize

    /// <summary>
    /// Non-generic view of CollectionBuilder, so builders created through reflection can be filled
    /// with untyped items.
    /// </summary>
    private interface ICollectionBuilder
    {
        void Add(object item);

        object Collection { get; }
    }

    /// <summary>
    /// Fills a new TCollection from untyped items. Items that are neither T nor null throw
    /// ArgumentException.
    /// </summary>
    private class CollectionBuilder<T, TCollection> : ICollectionBuilder where TCollection : ICollection<T>, new()
    {
        private readonly ICollection<T> collection = new TCollection();

        public void Add(object item)
        {
            // For a value-type T, a null item fails at the cast.
            if (item is T or null) collection.Add((T)item!);
            else throw new ArgumentException($"Cannot add '{item}', because it is not a '{typeof(T).FullName}'.");
        }

        public object Collection => collection;
    }

    public static T Deserialize<T>(this string serialization) where T : new()
        => (T)Deserialize(typeof(T), serialization);

    public static T[] DeserializeArray<T>(string serialization)
        => (T[])Deserialize(typeof(T[]), serialization);

    /// <summary>
    /// Trims the text and throws on null. It then tries, in order: the converter table,
    /// ICustomSerializable types (made with a parameterless constructor and then OnDeserialize),
    /// Nullable&lt;T&gt; (unwrapped), "{...}" objects, "[...]" sequences and quoted enums. Blank
    /// text only reaches the enum check or the final NotSupportedException.
    /// </summary>
    public static object Deserialize(Type type, string serialization)
    {
        serialization = serialization?.Trim() ?? throw new ArgumentNullException(nameof(serialization));

        if (Map.TryGetValue(type, out var tuple))
            return tuple.deserialize(serialization);

        var typeInfo = type.GetTypeInfo();
        if (typeInfo.ImplementedInterfaces.Contains(typeof(ICustomSerializable)))
        {
            var customSerializable = (ICustomSerializable)Activator.CreateInstance(type)!;
            customSerializable.OnDeserialize(serialization);
            return customSerializable;
        }

        if (type.IsNullable())
            return Deserialize(type.GenericTypeArguments[0], serialization);

        if (!string.IsNullOrWhiteSpace(serialization))
        {
            if (serialization[0] == '{' && serialization[^1] == '}')
            {
                // Needs a public parameterless constructor. The overload that receives typeInfo
                // strips the braces and fills the fields.
                var result = Activator.CreateInstance(type)!;
                Deserialize(type, serialization, typeInfo, result);
                return result;
            }
            else if (serialization[0] == '[' && serialization[^1] == ']')
            {
                // Items are split at commas by SplitAtComma, which also hands back the remainder.
                // The loop ends when that remainder is null, and an empty item text becomes a null
                // item.
                serialization = serialization[1..^1];
                System.Collections.IList? list = null;
                // Arrays are built in a List of the element type and turned into an array by
                // invoking its ToArray.
                if (type.IsArray)
                    list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type.GetElementType()!))!;
                else if (typeInfo.ImplementedInterfaces.Contains(typeof(System.Collections.IList)))
                    list = Activator.CreateInstance(type) as System.Collections.IList;

                if (list != null)
                {
                    // Generic lists take their first type argument. A non-generic IList such as
                    // ArrayList has no element type and throws.
                    var itemType = typeInfo.IsGenericType ? type.GenericTypeArguments[0] : type.GetElementType();
                    if (itemType == null)
                        throw new ArgumentException("Could not determine item type of '" + type.FullName + "'");
                    while (serialization != null)
                    {
                        var item = serialization.SplitAtComma(out serialization)!.Trim() is { Length: > 0 } itemText ? Deserialize(itemType, itemText) : null;
                        list.Add(item);
                    }
                    if (type.IsArray)
                        return list.GetType()!.GetMethod("ToArray")!.Invoke(list, [])!;
                    else
                        return list;
                }
                else if (type.IsGenericType && type.GenericTypeArguments.Length == 1 &&
                    (typeInfo.ImplementedInterfaces.Contains(typeof(System.Collections.ICollection)) ||
                    typeInfo.ImplementedInterfaces.Contains(typeof(ICollection<>).MakeGenericType(type.GenericTypeArguments[0]))))
                {
                    // Reached for other generic one-argument collections.
                    var itemType = type.GenericTypeArguments[0];
                    // a queue or a stack, which has no Add, is made from a list of its items (a stack's from the bottom up)
                    var isCollection = typeof(ICollection<>).MakeGenericType(itemType).IsAssignableFrom(type);
                    // The builder fills the target type itself when it implements ICollection<T>,
                    // and a List<T> otherwise, so the target needs a parameterless constructor in
                    // the first case.
                    var collectionBuilder = (ICollectionBuilder)Activator
                        .CreateInstance(typeof(CollectionBuilder<,>).MakeGenericType(itemType, isCollection ? type : typeof(List<>).MakeGenericType(itemType)))!;
                    while (serialization != null)
                    {
                        var item = serialization.SplitAtComma(out serialization)!.Trim() is { Length: > 0 } itemText ? Deserialize(itemType, itemText) : null;
                        collectionBuilder.Add(item);
                    }
                    if (isCollection)
                        return collectionBuilder.Collection;
                    // A stack serializes top first, and its list constructor pushes in order. For
                    // example, pushes of 1, 2, 3 are written as [ 3, 2, 1 ]. Reversed, the list is
                    // 1, 2, 3, and the rebuilt stack again has 3 on top.
                    if (type.GetGenericTypeDefinition() == typeof(Stack<>))
                        System.Collections.ArrayList.Adapter((System.Collections.IList)collectionBuilder.Collection).Reverse();
                    // Passes the filled List<T> to the type's constructor that takes the items.
                    return Activator.CreateInstance(type, collectionBuilder.Collection)!;
                }
                throw new NotSupportedException("Cannot deserialize a sequence to a " + type.FullName + ".");
            }
        }

        // Expects the quoted form that DoSerialize writes. Unquoted text would lose its first and
        // last characters.
        if (type.GetTypeInfo().IsEnum)
            return Enum.Parse(type, serialization[1..^1]);

        throw new NotSupportedException("Deserializing the type '" + type.AssemblyQualifiedName + "' is not supported");
    }

    public static void Deserialize(object obj, string serialization)
    {
        Deserialize(obj.GetType(), serialization, obj);
    }

    /// <summary>
    /// Fills an existing object. The text must be wrapped in braces or ArgumentException is thrown.
    /// </summary>
    private static void Deserialize(Type type, string serialization, object obj)
    {
        serialization = serialization?.Trim() ?? throw new ArgumentNullException(nameof(serialization));

        if (serialization[0] != '{' || serialization[^1] != '}')
            throw new ArgumentException($"Cannot deserialize '{serialization}' to a(n) '{type.Name}', because it does not start and end with curly braces");

        Deserialize(type, serialization, type.GetTypeInfo(), obj);
    }

    /// <summary>
    /// Strips the braces, then reads "name:value" pairs. Generic two-argument types implementing
    /// IDictionary get entries added; any other type gets its fields set through accessors.
    /// </summary>
    private static void Deserialize(Type type, string serialization, TypeInfo typeInfo, object obj)
    {
        serialization = serialization[1..^1];

        System.Collections.IDictionary? dictionary = null;
        Type? keyType = null, valueType = null;
        Accessor[]? accessors = null;
        if (typeInfo.ImplementedInterfaces.Contains(typeof(System.Collections.IDictionary)) && typeInfo.IsGenericType && typeInfo.GenericTypeArguments.Length == 2)
        {
            dictionary = (System.Collections.IDictionary)obj;
            keyType = typeInfo.GenericTypeArguments[0];
            valueType = typeInfo.GenericTypeArguments[1];
        }
        else
            accessors = GetAccessors(typeInfo, obj!, true).ToArray();

        // The search resumes after the last matched accessor and wraps around. Text in
        // serialization order therefore matches in one step each. For example, with accessors [a,
        // b, c] and text "c:…" first, a, b and c are tried, and the search wraps back to a for the
        // next member.
        int accessorLoopStart = 0;
        while (!string.IsNullOrWhiteSpace(serialization))
        {
            var sepIndex = serialization.FindFreeSeparator(':');
            var memberName = serialization[..sepIndex].Trim();
            // The value runs to the next comma found by SplitAtComma. The rest of the text goes
            // back into serialization for the next pass.
            var memberData = serialization[(sepIndex + 1)..].TrimStart().SplitAtComma(out serialization)!.Trim();

            // An empty value leaves the member as constructed. Dictionary keys are parsed from the
            // name text, so a string key must keep its quotes, and a duplicate key throws from
            // Add.
            if (!string.IsNullOrWhiteSpace(memberData))
            {
                if (dictionary != null)
                    dictionary.Add(Deserialize(keyType!, memberName), Deserialize(valueType!, memberData));
                else
                {
                    Accessor? accessor = null;
                    var attempts = accessors!.Length;
                    while (accessor == null && attempts-- > 0)
                    {
                        if (accessors[accessorLoopStart].MemberName == memberName)
                            accessor = accessors[accessorLoopStart];
                        accessorLoopStart = (accessorLoopStart + 1) % accessors.Length;    // normal case is to loop only one step
                    }

                    // While capturing, unknown members and failing conversions are recorded for
                    // this object and reading continues. Otherwise an unknown member throws
                    // MemberAccessException and conversion errors propagate.
                    if (InvalidValueCapturer.IsCapturing)
                    {
                        if (accessor == null)
                            InvalidValueCapturer.Capture(obj, new InvalidValue { MemberName = memberName, IsUnknown = true, Value = memberData });
                        else
                        {
                            try { accessor.OnDeserialize(memberData); }
                            catch (Exception exc) { InvalidValueCapturer.Capture(obj, new InvalidValue { MemberName = memberName, Exception = exc, Value = memberData }); }
                        }
                    }
                    else
                    {
                        if (accessor == null)
                            throw new MemberAccessException($"Undefined member, {memberName}, when deserializing {memberName}='{memberData}' into '{obj}' of type '{type.Name}'.");
                        accessor.OnDeserialize(memberData);
                    }
                }
            }
        }
    }

    #endregion Deserialize

    #region Accessors

    /// <summary>
    /// Gives uniform get, set and text access to one member of one object. Because it is
    /// ICustomSerializable, a sequence of accessors serializes as "name:value" pairs.
    /// </summary>
    public abstract class Accessor : ICustomSerializable
    {
        public abstract string MemberName { get; }

        public abstract void OnDeserialize(string serialization);

        public abstract string? OnSerialize();

        public abstract object? GetValue();

        public abstract void SetValue(object value);
    }

    public class FieldAccessor(object obj, System.Reflection.FieldInfo field) : Accessor
    {
        private readonly object Obj = obj;
        private readonly System.Reflection.FieldInfo Field = field;
        /// <summary>
        /// For example, "&lt;Age&gt;k__BackingField", the naming form of auto-property backing
        /// fields, gives the member name Age.
        /// </summary>
        private readonly string? backingFieldName = field.Name.EndsWith(">k__BackingField")
            ? field.Name[1..^16]    //1 is "<", 16 is ">k__BackingField"
            : null;

        public bool IsBackingField => backingFieldName != null;

        public override string MemberName => backingFieldName ?? Field.Name;

        public override string? OnSerialize()
        {
            // A null field value produces null here, so the caller omits the member.
            var result = Serialize(Field.GetValue(Obj)!);
            return result != null ? MemberName + ":" + result : null;
        }

        /// <summary>
        /// The text is parsed as the field's declared type.
        /// </summary>
        public override void OnDeserialize(string serialization) => Field.SetValue(Obj, Deserialize(Field.FieldType, serialization));

        public override object? GetValue() => Field.GetValue(Obj);

        public override void SetValue(object value) => Field.SetValue(Obj, value);
    }

    #endregion Accessors

    #region Invalid values

    /// <summary>
    /// Records one member that could not be applied: its name, its raw text, and the exception if
    /// conversion failed.
    /// </summary>
    public struct InvalidValue
    {
        public string MemberName;
        public Exception? Exception;
        public string Value;

        public readonly bool IsInvalid => !IsUnknown;
        /// <summary>
        /// Derived from Exception being null. Setting it to true clears the exception, and setting
        /// it to false throws.
        /// </summary>
        public bool IsUnknown
        {
            readonly get => Exception == null;
            set
            {
                if (value) Exception = null;
                else throw new NotSupportedException();
            }
        }
    }

    /// <summary>
    /// Capturing is switched on by a static count shared by all instances, so nested or overlapping
    /// using blocks keep it on until the last one is disposed.
    /// </summary>
    public class InvalidValueCapturer : IDisposable
    {
        private static int referenceCounter = 0;

        public InvalidValueCapturer()
        {
            // Captures is created only once and is not cleared when the count returns to zero, so
            // entries from earlier scopes remain.
            if (Interlocked.Increment(ref referenceCounter) == 1 && Captures == null)
                Captures = new ConcurrentDictionary<object, System.Collections.Generic.IList<InvalidValue>>();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            // Going below zero means Dispose was called more times than instances were created.
            if (Interlocked.Decrement(ref referenceCounter) < 0)
                throw new NotSupportedException("Unbalanced usage of InvalidValueCapturer");
        }

        public static bool IsCapturing => referenceCounter > 0;
        public static IDictionary<object, IList<InvalidValue>> Captures { get; private set; } = null!;

        /// <summary>
        /// Appends to a list kept per deserialized object, creating the list on that object's first
        /// capture.
        /// </summary>
        internal static void Capture(object obj, InvalidValue value)
        {
            if (!Captures.ContainsKey(obj))
                Captures.Add(obj, new System.Collections.Generic.List<InvalidValue>());
            Captures[obj].Add(value);
        }
    }

    #endregion Invalid values
}
