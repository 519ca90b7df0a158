namespace Valsadex;

/// <summary>
/// The common base for members of complex types.
/// </summary>
public abstract class MemberType : ElementType
{
  public ComplexType Complex { get; init; }

  protected MemberType(string Name, ComplexType Complex)
      : base(Name, Complex) =>
      this.Complex = Complex;

  protected MemberType(MemberType original) : base(original) => Complex = original.Complex;
  public virtual bool Equals(MemberType other) => base.Equals(other);

  public void Deconstruct(out string Name, out ComplexType Complex) {
    Name = this.Name;
    Complex = this.Complex;
  }
} // MemberType

/// <summary>
/// Declares a Valsadex function with a given complex and name.
/// </summary>
public class FunctionType : MemberType
{
  public override FunctionType Clone() => new(this);
  public FunctionType(string Name, ComplexType Complex) : base(Name, Complex) { }

  protected FunctionType(FunctionType original) : base(original) { }

  public new void Deconstruct(out string Name, out ComplexType Complex) {
    Name = this.Name;
    Complex = this.Complex;
  }
} // FunctionType

/// <summary>
/// Declares a Valsadex function parameter with a given parent Valsadex function and name.
/// </summary>
public class ParameterType : ElementType
{
  public override ParameterType Clone() => new(this);
  public FunctionType Function { get; init; }
  public ParameterType(string Name, FunctionType Function)
      : base(Name, Function)
      => this.Function = Function;

  protected ParameterType(ParameterType original) : base(original) => Function = original.Function;

  public void Deconstruct(out string Name, out FunctionType Function) {
    Name = this.Name;
    Function = this.Function;
  }
} // ParameterType

/// <summary>
/// The base declarer for field-like members of complex types.
/// </summary>
public abstract class FieldType : MemberType
{
  protected FieldType(string Name, ComplexType Complex) : base(Name, Complex) { }

  protected FieldType(FieldType original) : base(original) { }

  public new void Deconstruct(out string Name, out ComplexType Complex) {
    Name = this.Name;
    Complex = this.Complex;
  }
} // FieldType

/// <summary>
/// Declares a member of a complex type with a given execution and name.
/// </summary>
public class ActionType : MemberType
{
  public override ActionType Clone() => new(this);
  public Str Execution { get; init; }

  public ActionType(string Name, ComplexType Complex, Str Execution)
      : base(Name, Complex)
      => this.Execution = Execution;

  protected ActionType(ActionType original) : base(original) => Execution = original.Execution;

  public void Deconstruct(out string Name, out ComplexType Complex, out Str Execution) {
    Name = this.Name;
    Complex = this.Complex;
    Execution = this.Execution;
  }
} // ActionType

/// <summary>
/// Declares a member of a Valsadex entity type with a given name.
/// </summary>
public class StepType : MemberType
{
  public override StepType Clone() => new(this);
  public EntityType Entity { get; init; }

  public StepType(string Name, EntityType Entity)
      : base(Name, Entity)
      => this.Entity = Entity;

  protected StepType(StepType original) : base(original) => Entity = original.Entity;

  public void Deconstruct(out string Name, out EntityType Entity) {
    Name = this.Name;
    Entity = this.Entity;
  }
} // StepType

/// <summary>
/// Declares a link member of a complex type with a given name.
/// </summary>
public class LinkType : FieldType
{
  public override LinkType Clone() => new(this);
  public LinkType(string Name, ComplexType Complex) : base(Name, Complex) { }

  protected LinkType(LinkType original) : base(original) { }

  public new void Deconstruct(out string Name, out ComplexType Complex) {
    Name = this.Name;
    Complex = this.Complex;
  }
} // LinkType

/// <summary>
/// Declares a member of a Valsadex association type with a given name and multiplicity.
/// </summary>
public class EndType : LinkType
{
  public override EndType Clone() => new(this);
  public AssociationType Association { get; init; }
  public Multiplicity Multiplicity { get; init; }

  public EndType(string Name, AssociationType Association, Multiplicity Multiplicity)
      : base(Name, Association) {
    this.Association = Association;
    this.Multiplicity = Multiplicity;
  }

  protected EndType(EndType original) : base(original) {
    Association = original.Association;
    Multiplicity = original.Multiplicity;
  }

  public void Deconstruct(out string Name, out AssociationType Association, out Multiplicity Multiplicity) {
    Name = this.Name;
    Association = this.Association;
    Multiplicity = this.Multiplicity;
  }
} // EndType

/// <summary>
/// Declares a site type with a given home location, name, and version.
/// </summary>
public class SiteType : ModelType
{
  public override SiteType Clone() => new(this);
  public SiteType(string Name, string Location, SemanticVersion Version)
      : base(Name, Location, Version) { }

  protected SiteType(SiteType original) : base(original) { }

  public void Deconstruct(out string Name, out string Location, out SemanticVersion Version) {
    Name = this.Name;
    Location = this.Location;
    Version = this.Version;
  }
} // SiteType

/// <summary>
/// Declares a library type with a given home location, name, and version.
/// </summary>
public class LibraryType : ModelType
{
  public override LibraryType Clone() => new(this);
  public LibraryType(string Name, string Location, SemanticVersion Version)
  : base(Name, Location, Version) { }

  protected LibraryType(LibraryType original) : base(original) { }

  public void Deconstruct(out string Name, out string Location, out SemanticVersion Version) {
    Name = this.Name;
    Location = this.Location;
    Version = this.Version;
  }
} // LibraryType
