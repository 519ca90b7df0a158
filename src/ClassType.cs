/*
 * Defines a concrete complex classifier with no fields of its own; its name and parent drive all
 * equality, hashing and text output through the base chain, and its own EqualityContract keeps it
 * unequal to an EntityType with the same fields.
 */
using System;

namespace Valsadex;

public class ClassType : ComplexType, IEquatable<ClassType>
{
  public ClassType(string Name, ElementType Parent) : base(Name, Parent)
  {
  }

  protected override Type EqualityContract => typeof(ClassType);

  public override string ToString()
  {
    // With name Order and a null parent this yields ClassType { Name = Order, Parent =  }, because
    // appending a null object adds nothing.
    var stringBuilder = new System.Text.StringBuilder();
    stringBuilder.Append("ClassType");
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

  public static bool operator !=(ClassType left, ClassType right)
  {
    return !(left == right);
  }

  public static bool operator ==(ClassType left, ClassType right)
  {
    return object.ReferenceEquals(left, right) || (object) left != null && left.Equals(right);
  }

  public override int GetHashCode()
  {
    return base.GetHashCode();
  }

  public override bool Equals(object obj)
  {
    return this.Equals(obj as ClassType);
  }

  public sealed override bool Equals(ComplexType other)
  {
    return this.Equals((object) other);
  }

  public virtual bool Equals(ClassType other)
  {
    return object.ReferenceEquals(this, other) || base.Equals(other);
  }

  public override ClassType Clone()
  {
    // The copy keeps the same Parent reference, so the clone is shallow and compares equal to the
    // original.
    return new ClassType(this);
  }

  protected ClassType(ClassType original) : base(original)
  {
  }

  public void Deconstruct(out string Name, out ElementType Parent)
  {
    Name = this.Name;
    Parent = this.Parent;
  }
}
