/*
 * Defines the abstract root of every element kind: a name and an optional parent that link
 * elements into a chain. Value equality, hashing, text output, cloning and deconstruction are all
 * built on those two fields. Subclasses extend each step by calling the base first, and
 * EqualityContract lets the runtime type take part in both equality and hashing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Valsadex;

public abstract class ElementType : IEquatable<ElementType>
{
  private readonly string name;
  private readonly ElementType parent;

  public abstract ElementType Clone();

  protected ElementType(string Name, ElementType Parent)
  {
    name = Name;
    parent = Parent;
  }

  protected virtual Type EqualityContract => typeof(ElementType);

  public string Name { get => name; init => name = value; }

  public ElementType Parent { get => parent; init => parent = value; }

  public override string ToString()
  {
    var stringBuilder = new System.Text.StringBuilder();
    stringBuilder.Append("ElementType");
    stringBuilder.Append(" { ");
    if (PrintMembers(stringBuilder))
      stringBuilder.Append(' ');
    stringBuilder.Append('}');
    return stringBuilder.ToString();
  }

  protected virtual bool PrintMembers(System.Text.StringBuilder builder)
  {
    // Printing Parent calls its ToString, which prints its own parent, so a long parent chain
    // recurses. This check throws InsufficientExecutionStackException before the stack can
    // overflow.
    RuntimeHelpers.EnsureSufficientExecutionStack();
    builder.Append("Name = ");
    builder.Append(Name);
    builder.Append(", Parent = ");
    builder.Append(Parent);
    return true;
  }

  public static bool operator !=(ElementType left, ElementType right)
  {
    return !(left == right);
  }

  public static bool operator ==(ElementType left, ElementType right)
  {
    return object.ReferenceEquals(left, right) || (object) left != null && left.Equals(right);
  }

  public override int GetHashCode()
  {
    return (EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(name)) * -1521134295 + EqualityComparer<ElementType>.Default.GetHashCode(parent);
  }

  public override bool Equals(object obj)
  {
    return this.Equals(obj as ElementType);
  }

  public virtual bool Equals(ElementType other)
  {
    // Parents are compared through their own Equals, so equality walks the whole parent chain.
    // Requiring an exact EqualityContract match means a base instance never equals a subclass
    // instance with the same fields.
    return object.ReferenceEquals(this, other) || (object) other != null && this.EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(name, other.name) && EqualityComparer<ElementType>.Default.Equals(parent, other.parent);
  }

  protected ElementType(ElementType original)
  {
    this.name = original.name;
    this.parent = original.parent;
  }

  public void Deconstruct(out string Name, out ElementType Parent)
  {
    Name = this.Name;
    Parent = this.Parent;
  }
}
