namespace Valsadex;

/// <summary>An <see cref="Item"/> with a content that can be persisted.</summary>
/// <seealso cref="Storable{T}"/>
public abstract class Storable: Item
{
    /// <summary>The identifier of the storable.</summary>
    /// <value>An identifier unique within the all instances of the respective storable type.</value>
    [Interactivity(Importance.promoted)]
    public string? Id { get; set; }

    /// <summary>The value of the storable, whose type is determined in the subclasses.</summary>
    public object? Value
    {
        get;
        internal set;
    }

    internal Storable() { }
    internal Storable(string id, Item parent, StorableType typing) : base(parent, typing) => Id = id;
    internal Storable(string id, object value, Item parent, StorableType typing) : base(parent, typing) => (Id, Value) = (id, value);
    /// <summary>The identity of the above <see cref="Item"/> object.</summary>
    /// <value>The value of the <see cref="Id"/> property.</value>
    public override string Identity => Id!;
    /// <summary>
    /// Restores Id, since Identity is read from it.
    /// </summary>
    protected internal override void IdentityDeserialize(string identity) => Id = identity;
}

/// <summary>A strongly-typed version of the <see cref="Storable"/> type.</summary>
/// <typeparam name="T">The value type of the <see cref="Value"/> property.</typeparam>
public class Storable<T>: Storable
{
    /// <summary>The value of the <see cref="Storable"/>.</summary>
    public new T Value
    {
        // The cast unboxes the untyped base value. A null value gives null for reference types but
        // throws for value types.
        get => (T) base.Value!;
        internal set => base.Value = value;
    }

    public Storable() { }
    public Storable(string id, Item parent, StorableType typing) : base(id, parent, typing) { }
    public Storable(string id, T value, Item parent, StorableType typing) : base(id, value, parent, typing) { }
    /// <summary>
    /// Strings are written wrapped in double quotes, so "ab" is stored as "\"ab\"". Other types go
    /// through Serialize.
    /// </summary>
    protected internal override string ContentSerialize() => typeof(T) == typeof(string)? $"{'"'}{Value}{'"'}": Value.Serialize();
    /// <summary>
    /// Reverses ContentSerialize. For strings the first and last characters are dropped, so content
    /// shorter than two characters throws.
    /// </summary>
    protected internal override void ContentDeserialize(string content) =>
        Value = (T) (typeof(T) == typeof(string)? content[1..^1]: Serializer.Deserialize(typeof(T), content));
}
