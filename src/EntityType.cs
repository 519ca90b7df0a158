/*
 * Defines the concrete entity kind that container and association kinds derive from, carrying only
 * the name and parent from the root. Its EqualityContract keeps an EntityType distinct from any
 * subclass or ClassType instance with the same fields.
 */
using System;

namespace Valsadex;

public class EntityType : ComplexType, IEquatable<EntityType>
{
  public EntityType(string Name, ElementType Parent) : base(Name, Parent)
  {
  }

  protected override Type EqualityContract => typeof(EntityType);

  public override string ToString()
  {
    var stringBuilder = new System.Text.StringBuilder();
    stringBuilder.Append("EntityType");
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

  public static bool operator !=(EntityType left, EntityType right)
  {
    return !(left == right);
  }

  public static bool operator ==(EntityType left, EntityType right)
  {
    return object.ReferenceEquals(left, right) || (object) left != null && left.Equals(right);
  }

  public override int GetHashCode()
  {
    // Reuses the root hash, which already mixes in EqualityContract, so instances of different
    // kinds with the same name and parent still tend to hash apart.
    return base.GetHashCode();
  }

  public override bool Equals(object obj)
  {
    return this.Equals(obj as EntityType);
  }

  public sealed override bool Equals(ComplexType other)
  {
    return this.Equals((object) other);
  }

  public virtual bool Equals(EntityType other)
  {
    // The base comparison checks EqualityContract, so an argument that is really a ContainerType
    // returns false here.
    return object.ReferenceEquals(this, other) || base.Equals(other);
  }

  public override EntityType Clone()
  {
    return new EntityType(this);
  }

  protected EntityType(EntityType original) : base(original)
  {
  }

  public void Deconstruct(out string Name, out ElementType Parent)
  {
    Name = this.Name;
    Parent = this.Parent;
  }
}
