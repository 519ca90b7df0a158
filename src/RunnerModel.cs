/*
 * A complex model for a runner construct that answers every structural question with a fixed
 * value: no base, no mix-ins, not abstract or sealed, Str.Null expressions and null JSON field
 * names. Its members are whichever child items implement IMemberModel. Setters and several
 * explicitly implemented IComplexModel members throw NotSupportedException, so callers must not
 * assign them or ask for all members, summaries or stereotype data.
 */
namespace Valsadex;

public class RunnerModel: ModelItem, IComplexModel
{
    public Tokens.constructs Construct { get; init; }

    public string? JsonModelFieldName => null;

    public string? JsonModelFieldValue => null;

    public async Task<IEnumerable<IMemberModel>> GetMembersAsync()
    {
        // Only child items that implement IMemberModel are exposed; no base or mix-in members are
        // added.
        var members = await FindItemsAsync().NoSync();
        return members.OfType<IMemberModel>();
    }

    public bool Abstract { get => false; set => throw new NotSupportedException(); }
    public bool Sealed { get => false; set => throw new NotSupportedException(); }
    public bool SealProperties { get => false; set => throw new NotSupportedException(); }
    public IComplexModel? Base => null;
    public Task<IComplexModel?> GetBaseAsync() => Task.FromResult<IComplexModel?>(null);
    public override bool IsPermissionAgnostic => true;

    public Model Model => null!;
    public Expr Instruction => Str.Null;
    public ExprI Constraint => Str.Null;

    public ExprI Invariant => Str.Null;

    public Expr ReadOnly => Str.Null;
    public Expr OnRefresh => Str.Null;
    IEnumerable<IMemberModel> IComplexModel.AllMembers => throw new NotSupportedException();
    Expr IComplexModel.Summary => throw new NotSupportedException();
    Field[] IComplexModel.SummaryFields => throw new NotSupportedException();
    bool IComplexModel.DeclaresStereotype { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    Str IComplexModel.MixIn { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    /// <summary>
    /// Reads return Str.Null, but assignment throws like the other setters.
    /// </summary>
    public ExprI ModelConstraint { get => Str.Null; set => throw new NotSupportedException(); }
    public PropertyValues Values => null!;

    IEnumerable<IComplexModel> IComplexModel.MixInModels => Array.Empty<IComplexModel>();
}
