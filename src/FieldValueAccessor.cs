/*
 * Adapts one named field of an IComplex to the Serializer.Accessor contract, forwarding get, set,
 * serialize and deserialize calls to the complex by field name.
 */
namespace Valsadex;

internal class FieldAccessor : Serializer.Accessor
{
	public readonly IComplex Complex;
	public readonly string FieldName;

	public FieldAccessor( IComplex complex, string fieldName )
	{
		Complex = complex;
		FieldName = fieldName;
	}

	public override string MemberName => FieldName;

	public override object? GetValue()
		=> Complex.GetValue( FieldName );
	public override void SetValue( object? value )
		=> Complex.SetValue( FieldName, value );

	/// <summary>
	/// Prefixes the field name, so "Age" with serialization "42" gives "Age:42"; a null
	/// serialization gives null.
	/// </summary>
	public override string? OnSerialize()
		=> Complex.SerializeValue( FieldName ) is { } s ? FieldName + ":" + s : null;
	public override void OnDeserialize( string serialization )
		=> Complex.DeserializeValue( FieldName, serialization );
}
