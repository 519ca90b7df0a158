namespace Valsadex.Json;

/// <summary>
/// A value of a JSON document: a <see cref="JsonObject"/> for a complex value, a <see cref="JsonText"/> for a scalar or list value,
/// which keeps the value's serialization.
/// </summary>
public abstract class JsonValue
{
    /// <summary>
    /// Returns the JSON value of a non-complex value: its serialization as text.
    /// </summary>
    public static JsonValue ToJson(object value) => new JsonText(value is null ? null : Serializer.Serialize(value));

    /// <summary>
    /// This value as a <see cref="JsonObject"/>.
    /// </summary>
    public JsonObject Object => this as JsonObject ?? throw new InvalidCastException($"The JSON value '{this}' is not an object.");

    /// <summary>
    /// Returns the value of type <paramref name="type"/> that this JSON value represents.
    /// </summary>
    public abstract object FromJson(Type type);

    public static explicit operator string(JsonValue value) => value switch
    {
        null => null,
        JsonText text => text.Text,
        _ => throw new InvalidCastException($"The JSON value '{value}' is not a text.")
    };
}
