/*
 * A value type that identifies a stored item by Value, with TxId telling versions apart; Value 0
 * is the null handle. It has value equality, ordering by Value then TxId, and a text form
 * "value@txid". Parse, TryParse and the custom serialization read and write that text form.
 */
namespace Valsadex;

public struct Handle : IComparable<Handle>, ICustomSerializable
{
    public static readonly Handle Null = new Handle(0);

    /// <summary>
    /// Multiple versions of a same item have the same value.
    /// </summary>
    public uint Value { get; private set; }

    /// <summary>
    /// Versions of a same item have different TxIds.
    /// Indeed (uint)Value & (uint)TxId should equal (uint)Value.
    /// </summary>
    public uint TxId { get; private set; }

    public bool IsNull => Value == 0;
    public bool IsTemp => TxId == 0;

    public Handle(uint value) : this(value, 0) { }
    public Handle(uint value, uint txId)
    {
        Value = value;
        TxId = txId;
    }

    public override bool Equals(object obj)
    {
        return obj is Handle h && h.Value == Value && h.TxId == TxId;
    }

    public override int GetHashCode()
    {
        // Moves the low 12 bits of Value to the top, XORs them with Value's upper 20 bits and then
        // with TxId; Value 1 with TxId 2 gives 1048578.
        return (((int)Value & 0xfff) << 20) ^ ((int)Value & unchecked((int)0xfffff000)) ^ (int)TxId;
    }

    public static bool operator ==(Handle a, Handle b) => a.Equals(b);

    public static bool operator !=(Handle a, Handle b) => !a.Equals(b);

    public override string ToString()
    {
        // A null handle prints as null, whatever its TxId.
        return IsNull ? null : $"{Value}@{TxId}";
    }

    public static Handle Parse(string text)
    {
        // DoParse writes into this default copy and then returns it.
        Handle handle = default;
        return handle.DoParse(text);
    }

    Handle DoParse(string text)
    {
        // Null or blank text yields the null handle rather than an error.
        if (string.IsNullOrWhiteSpace(text))
        {
            Value = 0;
            TxId = 0;

            return this;
        }

        string[] parts = text.Split('@');
        if (parts.Length != 2)
            throw new ArgumentException($"'{text}' is not formatted as a Handle: '<value>@<txid>'");

        Value = uint.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
        TxId = uint.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);

        return this;
    }

    /// <summary>
    /// Null or blank text succeeds with the null handle; a missing '@' or a non-numeric or
    /// out-of-range part returns false with Null.
    /// </summary>
    public static bool TryParse(string text, out Handle value)
    {
        try
        {
            value = Parse(text);
            return true;
        }
        catch (Exception e) when (e is ArgumentException or FormatException or OverflowException)
        {
            value = Null;
            return false;
        }
    }

    string ICustomSerializable.OnSerialize() => ToString();

    void ICustomSerializable.OnDeserialize(string serialization) => DoParse(serialization);

    int IComparable<Handle>.CompareTo(Handle other)
        => other.Value != Value ? Value.CompareTo(other.Value) : TxId.CompareTo(other.TxId);
}
