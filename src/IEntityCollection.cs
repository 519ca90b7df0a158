/*
 * Declares an enumerable item of entities that can be indexed by a Str identity.
 */
namespace Valsadex;

public interface IEntityCollection :
    IItem,
    IEnumerable<Entity>
{
    Entity this[Str identity]
    {
        get;
    }

    string IdentityCaption
    {
        get;
    }
}
