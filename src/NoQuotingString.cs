/*
 * Wraps a string whose custom serialization is the raw value itself, passed through unchanged both
 * ways.
 */
namespace Valsadex;

internal struct NoQuotingString : ICustomSerializable
{
	public string Value;

	public bool IsNull => Value is null;

	void ICustomSerializable.OnDeserialize(string serialization) => Value = serialization;

	string ICustomSerializable.OnSerialize() => Value;

	public static implicit operator string(NoQuotingString nqs) => nqs.Value;

	public override string ToString() => Value;
}
