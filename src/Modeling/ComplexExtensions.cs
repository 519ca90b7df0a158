/*
 * Extension methods for querying and checking complex models: they walk the base chain by calling
 * GetBaseAsync until it returns null, resolve mix-in names relative to the complex, look up
 * members with overrides taken into account, find derived complexes across the model and the
 * models that refer to it, and collect validation issues. CollectIssuesAsync is the one method
 * here that checks for circular bases.
 */
using static Valsadex.Modification;
using Valsadex.Modeling;
using static Valsadex.Serializer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valsadex.Modeling {
  public static partial class ComplexExtensions {

    /// <summary>
    /// Scans every item at any depth in the owning model and in each model that refers to it. It
    /// keeps complexes whose Base is exactly this one, so grandchildren are left out.
    /// </summary>
    public static async Task<IEnumerable<IComplexModel>> FindDirectlyDerivedComplexesAsync(this IComplexModel self) {
      List<IComplexModel> complexModels = [];
      IEnumerable<Model> models = await self.Model.FindSelfAndReferringModelsAsync().NoSync();
      foreach (Model m in models)
        complexModels.AddRange((await m.FindItemsAsync(".*", Strategy.Deep).NoSync()).OfType<IComplexModel>().Where(cm => cm.Base == self));
      return complexModels;
    }

    /// <summary>
    /// Recurses through FindSelfAndAllDerivedComplexesAsync for each direct subclass, gathering
    /// descendants at every depth without the complex itself.
    /// </summary>
    public static async Task<IEnumerable<IComplexModel>> FindAllDerivedComplexesAsync(this IComplexModel self) {
      List<IComplexModel> complexModels = [];
      IEnumerable<IComplexModel> directlyDerived = await self.FindDirectlyDerivedComplexesAsync().NoSync();
      foreach (IComplexModel cm in directlyDerived)
        complexModels.AddRange(await cm.FindSelfAndAllDerivedComplexesAsync().NoSync());
      return complexModels;
    }

    public static async Task<IEnumerable<IComplexModel>> FindSelfAndAllDerivedComplexesAsync(this IComplexModel self)
      => LinqExtensions.Chain(self, await self.FindAllDerivedComplexesAsync().NoSync());

    public static Task<IEnumerable<IMemberModel>> GetMembersAsync(this IComplexModel complex) => ((IComplexModelAsync)complex).GetMembersAsync();

    public static Task<IComplexModel> GetBaseAsync(this IComplexModel complex) => ((IComplexModelAsync)complex).GetBaseAsync();

    /// <summary>
    /// Walks the base chain starting at the complex itself and compares by reference, so a complex
    /// always is-or-inherits itself; mix-ins are not considered.
    /// </summary>
    public static async Task<bool> IsOrInheritsAsync(this IComplexModel complex, IComplexModel potentialBase) {
      IComplexModel? current = complex;
      while (current != null) {
        if (current == potentialBase)
          return true;
        current = await current.GetBaseAsync().NoSync();
      }
      return false;
    }

    /// <summary>
    /// Recurses to the root first, so inherited children come before own children, with the root's
    /// children at the front.
    /// </summary>
    public static async Task<IEnumerable<IModelElement>> GetAllChildrenAsync(this IComplexModel complex) {
      IComplexModel? baseComplex = await complex.GetBaseAsync().NoSync();
      if (baseComplex == null)
        return await ((IModelElement)complex).GetChildrenAsync().NoSync();
      IEnumerable<IModelElement> baseChildren = await baseComplex.GetAllChildrenAsync().NoSync();
      IEnumerable<IModelElement> ownChildren = await ((IModelElement)complex).GetChildrenAsync().NoSync();
      return LinqExtensions.Chain(baseChildren, ownChildren);
    }

    public static async Task<IEnumerable<IComplexModel>> GetNestedAsync(this IComplexModel complex) => (await complex.GetChildrenAsync().NoSync()).OfType<IComplexModel>();

    public static async Task<IEnumerable<IComplexModel>> GetAllNestedAsync(this IComplexModel complex) {
      IComplexModel? baseComplex = await complex.GetBaseAsync().NoSync();
      if (baseComplex == null)
        return await complex.GetNestedAsync().NoSync();
      IEnumerable<IComplexModel> baseNested = await baseComplex.GetAllNestedAsync().NoSync();
      IEnumerable<IComplexModel> ownNested = await complex.GetNestedAsync().NoSync();
      return LinqExtensions.Chain(baseNested, ownNested);
    }

    /// <summary>
    /// A complex is abstract if it is marked abstract, if any of all its members is abstract, or if
    /// it is an association with no EndField among all its members.
    /// </summary>
    public static async Task<bool> IsAbstractAsync(this IComplexModel complex)
      => complex.Abstract || (await complex.GetAllMembersAsync().NoSync()).Any(m => m.Abstract) || complex is AssociationModel association && !(await association.GetAllMembersAsync().NoSync()).OfType<EndField>().Any();

    /// <summary>
    /// Throws ArgumentException unless the override is compatible. An IntegerField may be
    /// overridden by any INumberField, a DecimalField by a DecimalField or RealField, and other
    /// fields only by the same runtime type. Class and link overriders must also inherit or mix in
    /// the base's target when that target is set. Any field may override a Function, and a
    /// non-field overrider needs exactly the base member's type. An empty message produces a
    /// generic error.
    /// </summary>
    internal static async Task AssertOverridableAsync(IMemberModel baseMember, IMemberModel overrider) {
      string? message = overrider is Field ? baseMember switch {
        IntegerField => overrider switch { INumberField => null, _ => string.Empty },
        DecimalField => overrider switch { DecimalField or RealField => null, _ => string.Empty },
        Field f => overrider.GetType() == f.GetType() ? f switch {
          ClassField baseClass => (baseClass.Class == null || await ((ClassField)overrider).Class.IsInheritsOrMixesAsync(baseClass.Class).NoSync()) switch {
            true => null,
            _ => $"'{((ClassField)overrider).Class}' does not specialize '{baseClass.Class}'"
          },
          LinkField baseLink => (baseLink.Entity == null || await ((LinkField)overrider).Entity.IsInheritsOrMixesAsync(baseLink.Entity).NoSync()) switch {
            true => null,
            _ => $"'{((LinkField)overrider).Entity}' does not specialize '{baseLink.Entity}'"
          },
          _ => null
        } : string.Empty,
        Function => null,
        _ => string.Empty
      } : baseMember.GetType() == overrider.GetType() ? null : string.Empty;
      if (message != null)
        throw new ArgumentException($"'{overrider}' cannot override '{baseMember.Parent}'.'{baseMember}'{(message.Length == 0 ? "." : ", because " + message + ".")}");
    }

    /// <summary>
    /// Calls the visitor pre-order with the member path of each member and descends into the class
    /// of each ClassField. For example, member b in the class of field a yields [a] and then [a,
    /// b].
    /// </summary>
    public static async Task RecurseMembersAsync<C>(this C complex, Func<IMemberModel[], Task> visitorAsync) where C:Item, IComplexModel {

      async Task RecurseMembersAsync<P>(P o, IEnumerable<IMemberModel> path) where P:Item, IComplexModel {
        foreach (IMemberModel m in await o.GetAllMembersAsync().NoSync()) {
          IMemberModel[] members = path.Chain(m).ToArray();
          await visitorAsync(members).NoSync();
          if (m is ClassField f)
            await RecurseMembersAsync(f.Class, members).NoSync();
        }
      }

      await RecurseMembersAsync(complex, Array.Empty<IMemberModel>()).NoSync();
    }

    /// <summary>
    /// Uses FindMemberByNameAsync, so overriders and mix-in members are found. It throws
    /// KeyNotFoundException when nothing matches or the match is not a field.
    /// </summary>
    public static async Task<Field> GetFieldAsync(this IComplexModel complex, string fieldName)
      => await complex.FindMemberByNameAsync(fieldName).NoSync() is Field f ? f : throw new KeyNotFoundException($"{complex} does not define a field named '{fieldName}'");

    /// <summary>
    /// Exact name match over GetAllMembersAsync, returning null instead of throwing.
    /// </summary>
    public static async Task<Field?> TryGetFieldAsync(this IComplexModel complex, string fieldName) => (await complex.GetAllMembersAsync().NoSync()).OfType<Field>().TryGetElement(fieldName, f => f.Name, out Field? field) ? field : null;

    public static async Task<IEnumerable<Field>> GetFieldsAsync(this IComplexModel complex) => (await complex.GetMembersAsync().NoSync()).OfType<Field>();

    /// <summary>
    /// Resolves each name from ParseMixIns relative to this complex and drops names that do not
    /// resolve.
    /// </summary>
    public static async Task<IComplexModel[]> GetMixInModelsAsync(this IComplexModel complex) {
      List<IComplexModel> mixIns = new();
      foreach (Str mixIn in complex.ParseMixIns()) {
        IComplexModel? mixInModel = await ModelLink.Shallow<IComplexModel>((string)mixIn).TryLookupAsync((Item)complex).NoSync();
        if (mixInModel != null)
          mixIns.Add(mixInModel);
      }
      return mixIns.ToArray();
    }

    public static async Task<(IComplexModel? @base, IComplexModel[] mixIns)> GetBaseAndMixInModelsAsync(this IComplexModel complex) {
      IComplexModel? @base = await complex.GetBaseAsync().NoSync();
      List<IComplexModel> mixIns = new();
      foreach (Str mixIn in complex.ParseMixIns()) {
        IComplexModel? mixInModel = await ModelLink.Shallow<IComplexModel>((string)mixIn).TryLookupAsync((Item)complex).NoSync();
        if (mixInModel != null)
          mixIns.Add(mixInModel);
      }
      return ( @base, mixIns.ToArray());
    }

    public static async Task<IComplexModel[]> GetAllMixInModelsAsync(this IComplexModel complex) {
      List<IComplexModel> mixIns = new();
      foreach (Str mixIn in complex.GetAllMixIns()) {
        IComplexModel? mixInModel = await ModelLink.Shallow<IComplexModel>((string)mixIn).TryLookupAsync((Item)complex).NoSync();
        if (mixInModel != null)
          mixIns.Add(mixInModel);
      }
      return mixIns.ToArray();
    }

    /// <summary>
    /// True when the complex, or any mix-in from GetAllMixInModelsAsync, is or inherits fallback
    /// through its base chain.
    /// </summary>
    internal static async Task<bool> IsInheritsOrMixesAsync(this IComplexModel complex, IComplexModel fallback) {
      if (await complex.IsOrInheritsAsync(fallback).NoSync())
        return true;
      foreach (IComplexModel mix in await complex.GetAllMixInModelsAsync().NoSync())
        if (await mix.IsOrInheritsAsync(fallback).NoSync())
          return true;
      return false;
    }

    /// <summary>
    /// At each level of the base chain, a member declared there with the exact name wins, and
    /// otherwise the most derived overrider of that name does. Mix-ins are searched recursively, in
    /// order, only after the whole chain fails, and blank names return null.
    /// </summary>
    public static async Task<IMemberModel?> FindMemberByNameAsync(this IComplexModel complex, string memberName) {
      if (string.IsNullOrWhiteSpace(memberName))
        return null;
      IComplexModel? current = complex;
      while (current != null) {
        IEnumerable<IMemberModel> members = await current.GetMembersAsync().NoSync();
        foreach (IMemberModel member in members)
          if (member.Name == memberName)
            return member;
        // This is checked before moving up, so a member of the complex whose Override names the
        // sought member is returned instead of the base's declaration.
        IMemberModel? memberModel = await complex.GetMostDerivedOverriderAsync(current, memberName).NoSync();
        if (memberModel != null)
          return memberModel;
        current = await current.GetBaseAsync().NoSync();
      }
      foreach (IComplexModel mixIn in await complex.GetAllMixInModelsAsync().NoSync()) {
        IMemberModel? mixInMember = await mixIn.FindMemberByNameAsync(memberName).NoSync();
        if (mixInMember != null)
          return mixInMember;
      }
      return null;
    }

    static async Task<IMemberModel?> GetMostDerivedOverriderAsync(this IComplexModel complex, IComplexModel @base, string memberName) {
      IComplexModel? current = complex;
      while (current != null) {
        IEnumerable<IMemberModel> members = await current.GetMembersAsync().NoSync();
        foreach (IMemberModel overrider in members)
          if (overrider.Override == memberName) {
            if (current != complex) {
              IMemberModel? derived = await complex.GetMostDerivedOverriderAsync(current, overrider.Name).NoSync();
              if (derived != null)
                return derived;
            }
            return overrider;
          }
        current = current == @base ? null : await current.GetBaseAsync().NoSync();
      }
      return null;
    }

    /// <summary>
    /// A change counts as a sealed-property violation unless it targets abstract, sealed,
    /// sealproperties, description or base.
    /// </summary>
    internal static bool IsSealedTarget(object target)
      =>    target is not (Keywords.modifiers.@abstract or Keywords.modifiers.@sealed or Keywords.modifiers.sealproperties or Keywords.properties.description or Keywords.properties.@base);

    /// <summary>
    /// Appends issues for an invalid name, circular inheritance, a sealed or property-sealing
    /// direct base and reused member names. It returns true only if this call added an issue, and
    /// it stops early after finding a cycle.
    /// </summary>
    public static async Task<bool> CollectIssuesAsync(this IComplexModel complex, ICollection<Issue> issues) {
      int issueCount = issues.Count;
      if (!complex.Name.IsValidIdentifier())
        issues.Err($"'{complex.Name}' is not a valid identifier.", complex, "Name");
      List<IComplexModel> bases = new();
      async Task<bool> DetectCircularInheritanceAsync() {
        IComplexModel? current = complex;
        while (current != null) {
          if (bases.Contains(current))
            return true;
          bases.Add(current);
          current = await current.GetBaseAsync().NoSync();
        }
        return false;
      }
      if (await DetectCircularInheritanceAsync().NoSync()) {
        issues.Err($"Circular inheritance involving [ {string.Join(", ", bases)} ].", complex, "base");
        return issues.Count > issueCount;
      }
      if (bases.Count > 1) {
        // bases[0] is the complex itself, so bases[1] is its direct base.
        IComplexModel minBase = bases[1];
        if (minBase.Sealed)
          issues.Err($"Cannot inherit from a sealed base {minBase}.", complex, "base");
        if (minBase.SealProperties) {
          // Flags every sealable change where the base and the complex both have a value; values
          // that one side has and the other lacks are not flagged.
          IEnumerable<Change> seal = ((IModelElement)minBase).ComputeChanges(complex).Where(c => IsSealedTarget(c.Target) && c.Before != null && c.After != null);
          if (seal.Any())
            issues.Err($"{minBase} seals [{string.Join(',', seal.Select(c => c.Target))}]", complex);
        }
      }
      try {
        // Sorting puts equal names next to each other, so one pass finds every duplicate; three
        // members sharing a name yield two issues.
        IMemberModel[] allMembers = (await complex.GetAllMembersAsync(true).NoSync()).OrderBy(m => m.Name).ToArray();
        for (int i = 1; i < allMembers.Length; i++)
          if (allMembers[i - 1].Name == allMembers[i].Name)
            issues.Err("Member name cannot be reused.", allMembers[i - 1].Owner, allMembers[i - 1].ToString(), allMembers[i].Owner, allMembers[i].ToString());
      }
      catch (Exception e) {
        // An exception while gathering members becomes an issue on the complex instead of
        // propagating.
        issues.Err(e.Message, complex);
      }
      return issues.Count > issueCount;
    }
  }
}
