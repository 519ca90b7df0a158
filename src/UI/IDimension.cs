/*
 * Describes a dimension by its field, an optional anchor, a lookup expression and a lookup model.
 */
namespace Valsadex.UI;

public interface IDimension
{
    Field Field
    {
        get;
    }
    Anchor? Anchor
    {
        get;
    }
    string LookupExpression
    {
        get;
    }
    EntityModel LookupModel
    {
        get;
    }
}
