namespace Valsadex.Json;

/// <summary>
/// A JSON object: named values in the order they were added.
/// </summary>
public class JsonObject : JsonValue
{
    readonly List<(string Name, JsonValue Value)> properties = new();

    public void Add((string Name, JsonValue Value) property) => properties.Add(property);

    public IEnumerable<(string Name, JsonValue Value)> Properties => properties;

    public override object FromJson(Type type) =>
        throw new NotSupportedException($"A JSON object cannot be read as a {type.Name}; read it into an instance.");

    public override string ToString() => $"{{{string.Join(", ", properties.Select(p => $"\"{p.Name}\": {p.Value}"))}}}";
}
