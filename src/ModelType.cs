/*
 * Defines the abstract root of model kinds: a named top-level element with a location and a
 * version, whose main constructor passes a null parent. Location and version extend equality,
 * hashing and printing after the name and parent. The abstract Clone leaves copying to concrete
 * models, which use the protected copy constructor.
 */
using System;
using System.Collections.Generic;

namespace Valsadex;

public abstract class ModelType : ElementType, IEquatable<ModelType>
{
  private readonly string location;
  private readonly SemanticVersion version;

  public abstract override ModelType Clone();

  /// <summary>
  /// Parent starts null, so a model has no parent unless one is set through init. AreaType, by
  /// contrast, passes a model in as its own parent.
  /// </summary>
  protected ModelType(string Name, string Location, SemanticVersion Version) : base(Name, null)
  {
    location = Location;
    version = Version;
  }

  protected override Type EqualityContract => typeof(ModelType);

  public string Location { get => location; init => location = value; }

  public SemanticVersion Version { get => version; init => version = value; }

  public override string ToString()
  {
    var stringBuilder = new System.Text.StringBuilder();
    stringBuilder.Append("ModelType");
    stringBuilder.Append(" { ");
    if (PrintMembers(stringBuilder))
      stringBuilder.Append(' ');
    stringBuilder.Append('}');
    return stringBuilder.ToString();
  }

  protected override bool PrintMembers(System.Text.StringBuilder builder)
  {
    if (base.PrintMembers(builder))
      builder.Append(", ");
    builder.Append("Location = ");
    builder.Append(Location);
    builder.Append(", Version = ");
    // For a model named Sales at location data with no parent, the members read Name = Sales,
    // Parent = , Location = data, Version = followed by the version's own text.
    builder.Append(Version.ToString());
    return true;
  }

  public static bool operator !=(ModelType left, ModelType right)
  {
    return !(left == right);
  }

  public static bool operator ==(ModelType left, ModelType right)
  {
    return object.ReferenceEquals(left, right) || (object) left != null && left.Equals(right);
  }

  public override int GetHashCode()
  {
    return (base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(location)) * -1521134295 + EqualityComparer<SemanticVersion>.Default.GetHashCode(version);
  }

  public override bool Equals(object obj)
  {
    return this.Equals(obj as ModelType);
  }

  public sealed override bool Equals(ElementType other)
  {
    return this.Equals((object) other);
  }

  public virtual bool Equals(ModelType other)
  {
    // Location uses ordinal string equality and Version uses the default equality of
    // SemanticVersion. Both are checked only after the base has matched runtime type, name and
    // parent.
    return object.ReferenceEquals(this, other) || base.Equals(other) && EqualityComparer<string>.Default.Equals(location, other.location) && EqualityComparer<SemanticVersion>.Default.Equals(version, other.version);
  }

  protected ModelType(ModelType original) : base(original)
  {
    location = original.location;
    version = original.version;
  }

  public void Deconstruct(out string Name, out string Location, out SemanticVersion Version)
  {
    Name = this.Name;
    Location = this.Location;
    Version = this.Version;
  }
}
