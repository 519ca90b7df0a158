/*
 * Defines the abstract parent of class and entity kinds. It holds no data of its own and forwards
 * equality, hashing and printing to ClassifierType, while redeclaring Clone as abstract with a
 * ComplexType return so concrete subclasses supply the copy.
 */
using System;

namespace Valsadex;

public abstract class ComplexType : ClassifierType, IEquatable<ComplexType>
{
  protected ComplexType(string Name, ElementType Parent) : base(Name, Parent)
  {
  }

  protected override Type EqualityContract => typeof(ComplexType);

  public override string ToString()
  {
    var stringBuilder = new System.Text.StringBuilder();
    stringBuilder.Append("ComplexType");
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

  public static bool operator !=(ComplexType left, ComplexType right)
  {
    return !(left == right);
  }

  public static bool operator ==(ComplexType left, ComplexType right)
  {
    // The object cast avoids calling this operator again. Two nulls are equal because
    // ReferenceEquals succeeds, and a null left with a non-null right is unequal without any call
    // to Equals.
    return object.ReferenceEquals(left, right) || (object) left != null && left.Equals(right);
  }

  public override int GetHashCode()
  {
    return base.GetHashCode();
  }

  public override bool Equals(object obj)
  {
    return this.Equals(obj as ComplexType);
  }

  public sealed override bool Equals(ClassifierType other)
  {
    return this.Equals((object) other);
  }

  public virtual bool Equals(ComplexType other)
  {
    return object.ReferenceEquals(this, other) || base.Equals(other);
  }

  public abstract override ComplexType Clone();

  protected ComplexType(ComplexType original) : base(original)
  {
  }

  public void Deconstruct(out string Name, out ElementType Parent)
  {
    Name = this.Name;
    Parent = this.Parent;
  }
}
