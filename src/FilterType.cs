/*
 * Defines a member kind tied to an entity. The entity is passed to the base constructor and is
 * also kept in its own field. That field is then added to equality, hashing, printing, cloning and
 * deconstruction after the base members.
 */
using System;
using System.Collections.Generic;

namespace Valsadex;

public class FilterType : MemberType, IEquatable<FilterType>
{
  private readonly EntityType entity;

  public FilterType(string Name, EntityType Entity) : base(Name, Entity)
  {
    // The stored entity and the one the base receives start as the same object. Setting Entity
    // through init afterwards changes only this field.
    entity = Entity;
  }

  protected override Type EqualityContract => typeof(FilterType);

  public EntityType Entity { get => entity; init => entity = value; }

  public override string ToString()
  {
    var stringBuilder = new System.Text.StringBuilder();
    stringBuilder.Append("FilterType");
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
    builder.Append("Entity = ");
    builder.Append(this.Entity);
    return true;
  }

  public static bool operator !=(FilterType left, FilterType right)
  {
    return !(left == right);
  }

  public static bool operator ==(FilterType left, FilterType right)
  {
    return object.ReferenceEquals(left, right) || (object) left != null && left.Equals(right);
  }

  public override int GetHashCode()
  {
    // Extends the base hash with the entity's value hash, so two filters that Equals accepts also
    // share a hash code.
    return base.GetHashCode() * -1521134295 + EqualityComparer<EntityType>.Default.GetHashCode(entity);
  }

  public override bool Equals(object obj)
  {
    return this.Equals(obj as FilterType);
  }

  public sealed override bool Equals(MemberType other)
  {
    return this.Equals((object) other);
  }

  public virtual bool Equals(FilterType other)
  {
    // Entity is compared with EntityType value equality, so distinct but equal entity objects pass
    // this part of the check.
    return object.ReferenceEquals(this, other) || base.Equals(other) && EqualityComparer<EntityType>.Default.Equals(entity, other.entity);
  }

  public override FilterType Clone()
  {
    return new FilterType(this);
  }

  protected FilterType(FilterType original) : base(original)
  {
    entity = original.entity;
  }

  public void Deconstruct(out string Name, out EntityType Entity)
  {
    Name = this.Name;
    Entity = this.Entity;
  }
}
