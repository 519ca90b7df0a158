namespace Valsadex.Json;

/// <summary>
/// A JSON text value, holding the serialization of a value.
/// </summary>
public class JsonText : JsonValue
{
    public JsonText(string text) => Text = text;

    public string Text { get; }

    public override object FromJson(Type type) => Text is null ? null : Serializer.Deserialize(type, Text);

    public override string ToString() => Text is null ? "null" : $"\"{Text.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";
}
