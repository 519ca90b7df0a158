/*
 * Defines a concrete entity kind that area types derive from. It adds no state, so two containers
 * are equal when both are exactly ContainerType and their names and parents match.
 */
using System;

namespace Valsadex;

public class ContainerType : EntityType, IEquatable<ContainerType>
{
  /// <summary>
  /// Parent is typed as the root element, so any element kind, including a model, can be passed
  /// here.
  /// </summary>
  public ContainerType(string Name, ElementType Parent) : base(Name, Parent)
  {
  }

  protected override Type EqualityContract => typeof(ContainerType);

  public override string ToString()
  {
    var stringBuilder = new System.Text.StringBuilder();
    stringBuilder.Append("ContainerType");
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

  public static bool operator !=(ContainerType left, ContainerType right)
  {
    return !(left == right);
  }

  public static bool operator ==(ContainerType left, ContainerType right)
  {
    return object.ReferenceEquals(left, right) || (object) left != null && left.Equals(right);
  }

  public override int GetHashCode()
  {
    return base.GetHashCode();
  }

  public override bool Equals(object obj)
  {
    return this.Equals(obj as ContainerType);
  }

  public sealed override bool Equals(EntityType other)
  {
    return this.Equals((object) other);
  }

  public virtual bool Equals(ContainerType other)
  {
    return object.ReferenceEquals(this, other) || base.Equals(other);
  }

  public override ContainerType Clone()
  {
    // Calls the protected copy constructor, which copies the name and parent references through
    // the base chain. AreaType overrides this to return its own type instead.
    return new ContainerType(this);
  }

  protected ContainerType(ContainerType original) : base(original)
  {
  }

  public void Deconstruct(out string Name, out ElementType Parent)
  {
    Name = this.Name;
    Parent = this.Parent;
  }
}
