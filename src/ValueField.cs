/*
 * Format resolves to the field's own value, then the fallback field's format, then DefaultFormat,
 * which is null unless overridden.
 */
namespace Valsadex;

public abstract class ValueField : Field
{
    protected string? f;
    public string? Format { get => f ?? ((ValueField?)Fallback)?.Format ?? DefaultFormat; set => f = value; }
    public virtual string? DefaultFormat => null;
}
