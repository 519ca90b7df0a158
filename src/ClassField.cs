/*
 * A field whose value is an instance of a linked class model. Class resolves the link lazily and
 * otherwise borrows the Fallback field's class, and the Abstract, FitsList, DefaultImportance and
 * read-only checks consult that class. ReadOnly and Hidden take the field's own expression first,
 * then the fallback field's, then the class's, and finally Str.Null.
 */
namespace Valsadex;

public sealed class ClassField : ReferenceTypeField<object>
{
    ShallowLink<ClassModel>? link;

    public ClassModel? Class
    {
        get => link?.LazyTarget(this) ?? ((ClassField?)Fallback)?.Class;
        set => link = value;
    }

    public string? ClassIdentity
    {
        get => Class?.Identity;
        set => link = value;
    }

    /// <summary>
    /// Keeps the text after the last backslash of the linked identity, so an identity a\b\Order
    /// gives Order; with no link it is the class keyword.
    /// </summary>
    public override string Typename => link?.Identity?.Split('\\')[^1] ?? Keywords.classifiers.@class.ToString();

    public override ModelLink? SubType => link;

    public override Type? ElementType => Class?.RuntimeType;

    public override bool Abstract
    {
        get => base.Abstract || Class!.IsAbstract;
        set => base.Abstract = value;
    }

    public override bool FitsList => base.FitsList && Class!.AllMembers.OfType<Field>().All(f => f.FitsList);

    /// <summary>
    /// Read-only fields of a class with default importance are demoted to additional; otherwise the
    /// class's importance is used unchanged.
    /// </summary>
    public override Importance DefaultImportance => Class!.Importance == Importance.@default && IsReadOnly ? Importance.additional : Class.Importance;

    public override bool IsReadOnly => Class?.ReadOnly == BooleanField.True || base.IsReadOnly;

    public override Expr ReadOnly
    {
        get => rox ?? ((Field?)Fallback)?.ReadOnly ?? Class?.ReadOnly ?? Str.Null;
        set => base.ReadOnly = value;
    }

    public override Expr Hidden
    {
        get => hx ?? ((Field?)Fallback)?.Hidden ?? Class?.Hidden ?? Str.Null;
        set => hx = value;
    }
}
