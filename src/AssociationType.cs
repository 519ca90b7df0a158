/*
 * Defines an entity kind that adds no state of its own, so equality, hashing, printing and cloning
 * all defer to the chain above it. Only its runtime type, reported through EqualityContract, sets
 * it apart from a plain entity or a container with the same name and parent.
 */
using System;

namespace Valsadex;

public class AssociationType : EntityType, IEquatable<AssociationType>
{
  public AssociationType(string Name, ElementType Parent) : base(Name, Parent)
  {
  }

  protected override Type EqualityContract => typeof(AssociationType);

  public override string ToString()
  {
    var stringBuilder = new System.Text.StringBuilder();
    stringBuilder.Append("AssociationType");
    stringBuilder.Append(" { ");
    if (PrintMembers(stringBuilder))
      stringBuilder.Append(' ');
    stringBuilder.Append('}');
    return stringBuilder.ToString();
  }

  protected override bool PrintMembers(System.Text.StringBuilder builder)
  {
    return base.PrintMembers(builder);
  }

  public static bool operator !=(AssociationType left, AssociationType right)
  {
    return !(left == right);
  }

  public static bool operator ==(AssociationType left, AssociationType right)
  {
    return object.ReferenceEquals(left, right) || (object) left != null && left.Equals(right);
  }

  public override int GetHashCode()
  {
    return base.GetHashCode();
  }

  public override bool Equals(object obj)
  {
    return this.Equals(obj as AssociationType);
  }

  public sealed override bool Equals(EntityType other)
  {
    // Routes a call made through an EntityType reference to the virtual object overload. The
    // comparison then uses the runtime type of this instance rather than the static type of the
    // argument.
    return this.Equals((object) other);
  }

  public virtual bool Equals(AssociationType other)
  {
    return object.ReferenceEquals(this, other) || base.Equals(other);
  }

  public override AssociationType Clone()
  {
    return new AssociationType(this);
  }

  protected AssociationType(AssociationType original) : base(original)
  {
  }

  public void Deconstruct(out string Name, out ElementType Parent)
  {
    Name = this.Name;
    Parent = this.Parent;
  }
}
