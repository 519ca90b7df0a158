/*
 * Models the column tree of a result layout. Anchors stand for entity or association nodes and own
 * three singly linked child lists (dimensions, aggregate anchors, other columns) threaded through
 * each column's next field, plus a separate inclusion list. Setting a column's Anchor in an
 * initializer appends it to the matching list, so each column sits in one list of one anchor. The
 * Model, Path and Link setters can be called repeatedly, and each call widens the stored value to
 * the common base of old and new; this is how an anchor learns it is polymorphic. Captions, lookup
 * expressions and lookup models are derived by walking up the anchor chain.
 */
namespace Valsadex.UI;

public abstract class Column : IColumn
{
    /// <summary>
    /// Non-anchor columns under an anchor with a model are prefixed by the anchor's own caption, so
    /// "Order" and "Total" give "Order.Total".
    /// </summary>
    public string Caption => (Anchor?.Model is not null && this is not Valsadex.UI.Anchor)
        ? Anchor.MyCaption + "." + MyCaption
        : MyCaption;
    
    public virtual Field? Field => null;

    /// <summary>
    /// Instances format as their awaited summary; otherwise the field's formatter is tried, then
    /// the expression engine's default.
    /// </summary>
    public virtual string? Format(object? value) => (value as Instance)?.GetSummaryAsync().Await() ?? Field?.FormatValue(value) ?? ExpressionEngine.FormatValue(value);

    /// <summary>
    /// Links to the next sibling in whichever of the parent anchor's lists holds this column.
    /// </summary>
    internal Column? next;
    Anchor? anchor;
    /// <summary>
    /// Init-only; assigning it also registers this column through the anchor's Add, so it must be
    /// set at construction.
    /// </summary>
    public Anchor Anchor { get => anchor!; init => (anchor = value).Add(this); }

    public virtual string? LookupExpression => Anchor?.LookupExpression.Join(Field?.Name);
    /// <summary>
    /// Columns directly under the root anchor (Depth 0) have no lookup model.
    /// </summary>
    public virtual EntityModel? LookupModel => Anchor.Depth <= 0 ? null : Anchor.LookupModel;
    public virtual bool HasNumericData => false;
    public abstract string MyCaption { get; }
    public abstract bool IncludeInPresentation { get; }
}

public class Anchor : Column
{
    IComplexModel? model = null;
    bool isPolymorphic = false;

    public IComplexModel Model
    {
        get => model!;
        set
        {
            ArgumentNullException.ThrowIfNull(value, nameof(Model));
            // The first value is taken as is. Later values replace the model with the common base
            // and mark the anchor polymorphic, so Customer then Supplier with base Party leaves
            // Party.
            if (model is null) {
                if (!isPolymorphic) model = value;
            }
            else {
                var common = new[] { value, model }.FindCommonBase();
                if (common != model) {
                    isPolymorphic |= model is not null;
                    model = common!;
                }
            }
        }
    }
    /// <summary>
    /// The root has no parent and gets 0; each level below adds one.
    /// </summary>
    public int Depth => (Anchor?.Depth ?? -1) + 1;
    /// <summary>
    /// An anchor only shows as a column when its rows have mixed models.
    /// </summary>
    public override bool IncludeInPresentation => isPolymorphic && Caption is not null;
    
    public override string MyCaption => Model?.Caption ?? nameof(Entity).ToLowerInvariant();

    #region Columns
    Anchor? firstAggregate = null;
    Column? firstFact = null;
    IDimension? firstDimension = null;
    public IEnumerable<Anchor> Aggregates { get { var a = firstAggregate; while (a is not null) { yield return a; a = (Anchor?)a.next; } } }
    public IEnumerable<Column> Facts { get { var f = firstFact; while (f is not null) { yield return f; f = f.next; } } }
    public IEnumerable<IDimension> Dimensions { get { var d = firstDimension; while (d is not null) { yield return d; d = (IDimension?)((Column)d).next; } } }

    /// <summary>
    /// Appends to the tail of the dimension list for any IDimension, the aggregate list for other
    /// anchors, or the fact list for everything else, Identity included. Enumeration order follows
    /// registration order.
    /// </summary>
    internal void Add(Column column) // only called from Column.Anchor setter
    {
        if (column is IDimension dimension)
        {
            var last = firstDimension;
            while (((Column?)last)?.next is not null)
            {
                if (last == dimension) throw null!; // never
                last = (IDimension?)((Column)last!).next;
            }
            if (last is null) firstDimension = dimension;
            else ((Column)last).next = (Column)dimension;
        }
        else if (column is Anchor aggregate && aggregate is not (IDimension))
        {
            var last = firstAggregate;
            while (last?.next is not null)
            {
                if (last == aggregate) throw null!; // never
                last = (Anchor?)last.next;
            }
            if (last is null) firstAggregate = aggregate;
            else last.next = aggregate;
        }
        else
        {
            var last = firstFact;
            while (last?.next is not null)
            {
                if (last == column) throw null!; // never
                last = last.next;
            }
            if (last is null) firstFact = column;
            else last.next = column;
        }
    }
    #endregion

    /// <summary>
    /// For the root, yields only itself. Otherwise it yields the parent's dimension anchors, then
    /// the parent's aggregates (this one among them if it is an aggregate), then the parent and
    /// every ancestor up to the root.
    /// </summary>
    public IEnumerable<Anchor> SiblingsAndUp
    {
        get
        {
            if (Anchor is null) 
                yield return this;
            else
            {
                foreach (var x in Anchor.Dimensions.OfType<Anchor>()) 
                    yield return x;
                
                if (Anchor.Aggregates is {} aggregates)
                    foreach (var a in aggregates) 
                        yield return a;

                var it = Anchor;
                while (it is not null)
                {
                    yield return it;
                    it = it.Anchor;
                }
            }
        }
    }

    /// <summary>
    /// Prefers the parent's lookup model, then the includer's. Only at the top does it fall back to
    /// its own model, which must then be an EntityModel for the cast.
    /// </summary>
    public override EntityModel? LookupModel => Anchor?.LookupModel ?? this.Includer?.LookupModel ?? (EntityModel)Model;

    #region Inclusions
    Anchor? firstInclusion = null;
    Anchor? nextInclusion = null;
    /// <summary>
    /// Walked through nextInclusion, which is separate from next, so an anchor can be both a child
    /// and an inclusion.
    /// </summary>
    public IEnumerable<Anchor> Inclusions { get { var i = firstInclusion; while (i is not null) { yield return i; i = i.nextInclusion; } } }
    void Include(Anchor inclusion)
    {
        var last = firstInclusion;
        while (last?.nextInclusion is not null)
        {
            if (last == inclusion) throw null!; // never
            last = last.nextInclusion;
        }
        if (last is null) firstInclusion = inclusion;
        else last.nextInclusion = inclusion;
    }
    Anchor? includer;
    /// <summary>
    /// Init-only; assigning it registers this anchor in the includer's inclusion list.
    /// </summary>
    public Anchor? Includer { get => includer; init => (includer = value)!.Include(this); }
    #endregion
    
    /// <summary>
    /// Tries the field formatter first, then the model caption of an observation's entity or of a
    /// complex value, then ToString.
    /// </summary>
    public override string? Format(object? value) =>
        Field?.FormatValue(value) ??
        (value as Observation)?.Entity?.EntityModel.Caption ??     
        (value as IComplex)?.ComplexModel.Caption ??
        value?.ToString();
}

/// <summary>
/// Through IColumnWhereValueIsRow, its value is the row itself.
/// </summary>
public class Identity : Column, IColumnWhereValueIsRow
{
    EntityModel? model = null;

    public override string MyCaption => nameof(Identity).ToLowerInvariant();
    
    public EntityModel Model
    {
        get => model!;
        set
        {
            if(value == null) throw null!;
            // Widens the model to the common base of the previous and new models.
            if (value != model) model = model is null ? value : (EntityModel)model.FindCommonBase(value);
        }
    }

    /// <summary>
    /// Shown when the model is abstract, or when it is multiple and has no identity field name;
    /// &amp;&amp; binds before ||.
    /// </summary>
    public override bool IncludeInPresentation => Model.IsAbstract || Model.IsMultiple && Model.IdentityFieldName == null;

    /// <summary>
    /// Entities show their short title.
    /// </summary>
    public override string? Format(object? value) => (value as Entity)?.ShortTitle ?? ExpressionEngine.FormatValue(value);

    public override EntityModel? LookupModel =>
        Anchor is { Depth: > 0 } ? Anchor.LookupModel : Model;
}

public class Fact : Column
{
    Field[]? path = null;
    /// <summary>
    /// The first path is stored as is. Later paths are merged position by position with
    /// FindCommonBase, which gives null when the lengths differ or a position has no common field.
    /// </summary>
    public Field[] Path { get => path!; set { if (value == null) throw null!; path = path is null ? value : path.FindCommonBase(value); } }
    
    public override Field? Field => path?.LastOrDefault();

    public override string MyCaption => Path.Select(f => f.Caption).Join('.');

    /// <summary>
    /// Link fields are kept out of presentation.
    /// </summary>
    public override bool IncludeInPresentation => Field is not LinkField;
    
    /// <summary>
    /// Numeric fields make SpitMarkDownTable right-align the column.
    /// </summary>
    public override bool HasNumericData => Field is INumberField;

    public override string? LookupExpression => Anchor?.LookupExpression.Join(Path.Select(f => f.Name).Join('.'));
}

public class Associate : Anchor
{
    EndField? myEnd = null;
    EndField? otherEnd = null;
    
    public AssociationModel Association => otherEnd!.Association;
   
    #region association end setters and method
    /// <summary>
    /// Rejects an end whose association shares no base with the other end's. If no other end is
    /// known yet, it looks for one other end of the association with upper multiplicity 1 and
    /// assigns it through OtherEnd.
    /// </summary>
    public EndField MyEnd { get => myEnd!; init
        {
            if (otherEnd is not null && otherEnd.Association.FindCommonBase(value.Association) == null) throw null!;
            myEnd = value;
            if (otherEnd == null)
            {
                // find some other end with m.1 multiplicity
                if (myEnd.Association.AllEnds.GetSingleOrDefault(e => e != myEnd && e.Multiplicity.Upper == 1) is { } other) 
                    OtherEnd = other;
        }   }
    }
    /// <summary>
    /// Requires an end with upper multiplicity of at most 1 and finds the common base of all
    /// involved associations. It then walks each end down its Fallback chain until the end belongs
    /// to that base. Setting Model last widens the anchor to the association.
    /// </summary>
    public EndField OtherEnd { get => otherEnd!; set
    {
        if (value == null || value.Multiplicity.Upper > 1) throw null!;
        var inherits = new List<AssociationModel> { value.Association };
        if (myEnd is not null) inherits.Add(myEnd.Association);
        if (otherEnd is not null) inherits.Add(otherEnd.Association);
        var common = inherits.FindCommonBase() ?? throw null!;
        
        otherEnd = value;
        while (otherEnd.Association != common) otherEnd = otherEnd.Fallback!;
        // Without a known own end, the association's end other than otherEnd is used; otherwise
        // the own end is also walked down to the common base.
        if (myEnd == null)
            myEnd = otherEnd.Association.AllEnds.GetSingleOrDefault(e => e != otherEnd)!;
        else
            while (myEnd.Association != common) myEnd = myEnd.Fallback!;
        Model = otherEnd.Association;
}   }
    #endregion
 
    public override Field Field => otherEnd!;
   
    public override string MyCaption => (myEnd.IsNamedAsEntity ? null : myEnd.Caption + "@") + Association.Caption + (otherEnd.IsNamedAsEntity ? null : "." + otherEnd.Caption);

    /// <summary>
    /// Navigates from this end through the association to a single instance, then on to the other
    /// end.
    /// </summary>
    public override string? LookupExpression=> Anchor?.LookupExpression.Join($"{MyEnd.Name}@{Association.Name}.single().{OtherEnd.Name}");
}

public class Linkee : Anchor
{
    LinkField? link = null;
    /// <summary>
    /// Widens the link to the common base link, then points the anchor's Model at the link's target
    /// entity.
    /// </summary>
    public LinkField? Link { get => link; set {
            if (value == null) throw null!;
            if (link is null) link = value;
            else if (value != link) link = (LinkField)value.FindCommonBase(link)!;
            Model = link?.Entity!;
        }
    }
  
    public override Field? Field => link;

    public override string? LookupExpression => Anchor?.LookupExpression.Join(Link.Name);
}

/// <summary>
/// The Dimension classes only add IDimension, which puts them in the dimension list and italicises
/// them in Markdown output.
/// </summary>
public class DimensionAnchor : Anchor, IDimension { }

public class DimensionIdentity : Identity, IDimension { }

public class DimensionAssociate : Associate, IDimension { }

public class DimensionLinkee : Linkee, IDimension { }

public class DimensionFact : Fact, IDimension { }

public static class FieldExtensions
{
    /// <summary>
    /// Returns the first field in field's fallback chain that also occurs in other's chain; fields
    /// with different ultimate fallbacks give null. For example, if C falls back to B then A, and D
    /// falls back to B, then C and D give B.
    /// </summary>
    public static Field? FindCommonBase(this Field field, Field other)
    {
        if (field.UltimateFallback != other.UltimateFallback) return null!;
        Field? common = null;
        for (Field? it = field; common == null && it != null; it = it.Fallback)
            for (Field? ot = other; common == null && ot != null; ot = ot.Fallback
            ) if (it == ot)
                    common = ot;
        return common;
    }

    /// <summary>
    /// Fields are compared pairwise, so both sequences must have the same length.
    /// </summary>
    public static Field[]? FindCommonBase(this IEnumerable<Field> path, IEnumerable<Field> other)
    {
        var p = path.GetEnumerator();
        var o = other.GetEnumerator();
        List<Field>? common = null;
        while (p.MoveNext())
        {
            if (!o.MoveNext()) return null;
            var x = p.Current.FindCommonBase(o.Current);
            if (x != null) (common ??= new List<Field>()).Add(x);
            else return null;
        }
        // Leftover fields in other make the paths incomparable; two empty paths give null because
        // common is never created.
        return o.MoveNext() ? null : common?.ToArray();
    }
}
