/*
 * Defines a container element bound to a model. The model is handed to the base as the parent and
 * is also kept in its own field. Both take part in value equality, hashing, printing, cloning and
 * deconstruction. Two instances are equal only when their runtime type, name, parent and model all
 * match.
 */
using System;
using System.Collections.Generic;

namespace Valsadex;

public class AreaType : ContainerType, IEquatable<AreaType>
{
  private readonly ModelType model;

  /// <summary>
  /// Model starts out as the Parent as well. A later init of Model alone changes only the model
  /// field, after which the two can differ.
  /// </summary>
  public AreaType(string Name, ModelType Model) : base(Name, Model)
  {
    model = Model;
  }

  protected override Type EqualityContract => typeof(AreaType);

  public ModelType Model { get => model; init => model = value; }

  public override string ToString()
  {
    var stringBuilder = new System.Text.StringBuilder();
    stringBuilder.Append("AreaType");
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
    builder.Append("Model = ");
    // The model is printed here and, while it is still the parent, a second time under Parent = in
    // the base output.
    builder.Append(this.Model);
    return true;
  }

  public static bool operator !=(AreaType left, AreaType right)
  {
    return !(left == right);
  }

  public static bool operator ==(AreaType left, AreaType right)
  {
    return object.ReferenceEquals(left, right) || (object) left != null && left.Equals(right);
  }

  public override int GetHashCode()
  {
    // Combines the base hash, which already covers runtime type, name and parent, with the model's
    // own value hash, matching the fields Equals compares.
    return base.GetHashCode() * -1521134295 + EqualityComparer<ModelType>.Default.GetHashCode(model);
  }

  public override bool Equals(object obj)
  {
    return this.Equals(obj as AreaType);
  }

  public sealed override bool Equals(ContainerType other)
  {
    return this.Equals((object) other);
  }

  public virtual bool Equals(AreaType other)
  {
    return object.ReferenceEquals(this, other) || base.Equals(other) && EqualityComparer<ModelType>.Default.Equals(model, other.model);
  }

  public override AreaType Clone()
  {
    return new AreaType(this);
  }

  protected AreaType(AreaType original) : base(original)
  {
    model = original.model;
  }

  public void Deconstruct(out string Name, out ModelType Model)
  {
    Name = this.Name;
    Model = this.Model;
  }
}
