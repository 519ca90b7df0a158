/*
 * Defines the abstract level between the root element and every classifier kind. It adds no fields
 * but narrows Clone, so callers working with classifiers get a ClassifierType back. Equality,
 * hashing and printing pass straight through to the root, which compares runtime type, name and
 * parent.
 */
using System;

namespace Valsadex;

public abstract class ClassifierType : ElementType, IEquatable<ClassifierType>
{
  protected ClassifierType(string Name, ElementType Parent) : base(Name, Parent)
  {
  }

  protected override Type EqualityContract => typeof(ClassifierType);

  public override string ToString()
  {
    var stringBuilder = new System.Text.StringBuilder();
    stringBuilder.Append("ClassifierType");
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

  public static bool operator !=(ClassifierType left, ClassifierType right)
  {
    return !(left == right);
  }

  public static bool operator ==(ClassifierType left, ClassifierType right)
  {
    return object.ReferenceEquals(left, right) || (object) left != null && left.Equals(right);
  }

  public override int GetHashCode()
  {
    return base.GetHashCode();
  }

  public override bool Equals(object obj)
  {
    return this.Equals(obj as ClassifierType);
  }

  public sealed override bool Equals(ElementType other)
  {
    // Sealed so subclasses cannot bypass the object overload. A call typed as ElementType is
    // redirected through Equals(object), whose virtual dispatch reaches the most-derived
    // comparison.
    return this.Equals((object) other);
  }

  public virtual bool Equals(ClassifierType other)
  {
    return object.ReferenceEquals(this, other) || base.Equals(other);
  }

  public abstract override ClassifierType Clone();

  protected ClassifierType(ClassifierType original) : base(original)
  {
  }

  public void Deconstruct(out string Name, out ElementType Parent)
  {
    Name = this.Name;
    Parent = this.Parent;
  }
}
