using static Valsadex.Serializer;

namespace Valsadex.Modeling;

public static class MemberModelExtensions
{
    /// <summary>Gets the base mapper that <paramref name="member"/> inherits from, or <see langword="null"/> if <paramref name="member"/> defines its own mappings.</summary>
    public static async Task<M?> GetBaseAsync<M>(this M member) where M : Item, IMemberModel
    {
        return member.Base == null ? null :
            member.Base is ShallowLink<Field> fieldLink ? (M?)(object?)await fieldLink.LookupAsync((Item)member.Owner!).NoSync() :
                await ((ShallowLink<M>)(object)member.Base).LookupAsync((Item)member.Owner!).NoSync();
    }
    ///<summary>Gets the member that this overrides <paramref name="member"/> with, or <see langword="null"/> if not overriding anything.</summary>
    public static async Task<M?> GetOverrideAsync<M>(this M member) where M : Item, IMemberModel
    {
        if (member.Parent == null)
            return null!;
        IComplexModel? owner = member.Owner;
        if (owner != null)
        {
            (IComplexModel? @base, IComplexModel[] mixIns) = await member.Owner!.GetBaseAndMixInModelsAsync().NoSync();
            foreach (IComplexModel? super in LinqExtensions.Chain(@base, mixIns))
            {
                if (super != null)
                {
                    string candidate = member.Override ?? (await member.GetBaseAsync().NoSync())?.Override ?? member.Name;
                    if ((from m in (await super.GetAllMembersAsync().NoSync()).OfType<M>() select m).TryGetElement(candidate, m => m!.Name, out M? element))
                        return element!;
                }
            }
        }
        if (member.Override == null)
            return null!;
        throw new ArgumentException($"Cannot find member '{member.Override}' to override by '{member.Owner}'.'{member}'.");
    }
    ///<summary>Gets the baseing or overriding member for <paramref name="member"/> if it exists, otherwise <see langword="null"/>.</summary>
    public static async Task<M?> GetFallbackMemberAsync<M>(this M member) where M : Item, IMemberModel
    {
        return await member.GetBaseAsync().NoSync() ?? await member.GetOverrideAsync().NoSync();
    }
    ///<summary>Gets the ultimate fallback member for the specified <paramref name="member"/>.</summary>
    public static async Task<M> GetUltimateFallbackMemberAsync<M>(this M member) where M : Item, IMemberModel
    {
        while (await member.GetFallbackMemberAsync().NoSync() is M fallbackMember)
            member = fallbackMember;
        return member;
    }
    ///<summary>Adds details of errors, warnings and advice to a collection of issues.</summary>
    public static async Task CollectIssuesAsync<M>(this M member, ICollection<Issue> issues) where M : Item, IMemberModel
    {
        M? @base = default;
        try
        {
            @base = await member.GetBaseAsync().NoSync();
        }
        catch (Exception ex)
        {
            issues.Err(message: ex.Message, item: member);
        }

        M? @override = default;
        try
        {
            @override = await member.GetOverrideAsync().NoSync();
        }
        catch (Exception ex)
        {
            issues.Err(message: ex.Message, item: member);
        }
        if (@base != null && @override != null)
            issues.Err(message: "Cannot define both base and override.", item: member.Owner!, member: member.ToString());
        if (@base?.Sealed == true || @base?.Private == true)
            issues.Err(message: $"{member.Owner} cannot base {member.Name} on {@base}.", item: member, member: "base");
        if (@override?.Sealed == true || @override?.Private == true)
            issues.Err(message: $"{member.Owner} cannot override {@override} with {member.Name}.", item: member, member: "override");
    }
}
