/*
 * Defines a classifier that holds a set of named options as a string array, included in equality,
 * hashing, printing, cloning and deconstruction after the name and parent. The array is held as
 * given: the constructor, the init accessor and the copy constructor all store the same reference
 * without copying it.
 */
using System;
using System.Collections.Generic;

namespace Valsadex;

public class EnumerationType : ClassifierType, IEquatable<EnumerationType>
{
  private readonly string[] options;

  public EnumerationType(string Name, ElementType Parent, string[] Options) : base(Name, Parent)
  {
    options = Options;
  }

  protected override Type EqualityContract => typeof(EnumerationType);

  public string[] Options { get => options; init => options = value; }

  public override string ToString()
  {
    var stringBuilder = new System.Text.StringBuilder();
    stringBuilder.Append("EnumerationType");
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
    builder.Append("Options = ");
    builder.Append(Options);
    return true;
  }

  public static bool operator !=(EnumerationType left, EnumerationType right)
  {
    return !(left == right);
  }

  public static bool operator ==(EnumerationType left, EnumerationType right)
  {
    return object.ReferenceEquals(left, right) || (object) left != null && left.Equals(right);
  }

  public override int GetHashCode()
  {
    // Combines the root hash with the array's reference-based hash, matching how Equals compares
    // the options.
    return base.GetHashCode() * -1521134295 + EqualityComparer<string[]>.Default.GetHashCode(options);
  }

  public override bool Equals(object obj)
  {
    return this.Equals(obj as EnumerationType);
  }

  public sealed override bool Equals(ClassifierType other)
  {
    return this.Equals((object) other);
  }

  public virtual bool Equals(EnumerationType other)
  {
    // The default comparer for string[] compares array references. A clone shares the array and so
    // equals the original, while an instance with the same options in a separate array does not.
    return object.ReferenceEquals(this, other) || base.Equals(other) && EqualityComparer<string[]>.Default.Equals(options, other.options);
  }

  public override EnumerationType Clone()
  {
    return new EnumerationType(this);
  }

  protected EnumerationType(EnumerationType original) : base(original)
  {
    options = original.options;
  }

  public void Deconstruct(out string Name, out ElementType Parent, out string[] Options)
  {
    Name = this.Name;
    Parent = this.Parent;
    Options = this.Options;
  }
}
