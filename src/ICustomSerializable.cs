namespace Valsadex;
/// <summary>
/// Decorates a class which implements an instance method called OnDeserialize(string serialization).
/// It is support to normalize and repair the serialized data, prior to deserializing its object references.
/// </summary>
public interface ICustomSerializable {
    /// <summary>
    /// Returns a string serializing this object.
    /// </summary>
    public string OnSerialize();

    /// <summary>
    /// Normalize a string serializing this object, prior to deserializing its object references.
    /// </summary>
    /// <param name="serialization">String to be normalized by the deserialization method.</param>
    public void OnDeserialize(string serialization);
}
