using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valsadex.Modeling {
  public static partial class ComplexExtensions {

    /// <summary>Gets the members of <paramref name="complex"/>, its base and its mix-ins (async twin of <see cref="IComplexModel.AllMembers"/>):
    /// an own member overrides the inherited member named by its <see cref="IMemberModel.Override"/>, or else the one with the same name.</summary>
    /// <param name="complex">The complex.</param>
    /// <param name="includePrivate">Whether to include the private members of bases and mix-ins; own private members are always included.</param>
    /// <exception cref="InvalidOperationException">The inheritance or mix-ins of <paramref name="complex"/> are circular.</exception>
    public static Task<IEnumerable<IMemberModel>> GetAllMembersAsync(this IComplexModel complex, bool includePrivate = false)
      => complex.GetAllMembersAsync(includePrivate, new HashSet<IComplexModel>());

    static async Task<IEnumerable<IMemberModel>> GetAllMembersAsync(this IComplexModel complex, bool includePrivate, HashSet<IComplexModel> visiting) {
      if (!visiting.Add(complex))
        throw new InvalidOperationException($"Circular inheritance or mix-in involving {complex}.");
      try {
        var own = (await complex.GetMembersAsync().NoSync()).ToList();
        var overridden = own.Select(m => m.Override ?? m.Name).ToHashSet();
        var (@base, mixIns) = await complex.GetBaseAndMixInModelsAsync().NoSync();
        var inherited = new List<IMemberModel>();
        foreach (var super in mixIns.Prepend(@base).Where(s => s != null))
          inherited.AddRange(await super!.GetAllMembersAsync(true, visiting).NoSync());
        return inherited.Distinct().Where(m => !overridden.Contains(m.Name) && (includePrivate || !m.Private)).Concat(own).ToList();
      }
      finally {
        visiting.Remove(complex);
      }
    }

    /// <summary>Adds the issues of <paramref name="complex"/> as a whole (the validation that needs its bases and mix-ins):
    /// those of <see cref="CollectIssuesAsync"/>, and members that override a member they cannot override.</summary>
    public static async Task CollectModelIssuesAsync(this IComplexModel complex, ICollection<Issue> issues) {
      if (await complex.CollectIssuesAsync(issues).NoSync())
        return;
      try {
        var (@base, mixIns) = await complex.GetBaseAndMixInModelsAsync().NoSync();
        var inherited = new List<IMemberModel>();
        foreach (var super in mixIns.Prepend(@base).Where(s => s != null))
          inherited.AddRange(await super!.GetAllMembersAsync(true).NoSync());
        foreach (var member in await complex.GetMembersAsync().NoSync()) {
          var overriddenName = member.Override ?? member.Name;
          foreach (var overridden in inherited.Where(m => m.Name == overriddenName).Distinct()) {
            try {
              await AssertOverridableAsync(overridden, member).NoSync();
            }
            catch (ArgumentException e) {
              issues.Err(e.Message, member);
            }
          }
        }
      }
      catch (Exception e) {
        issues.Err(e.Message, complex);
      }
    }
  }
}
