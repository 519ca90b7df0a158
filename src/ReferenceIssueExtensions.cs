/*
 * Records an error against an item's member when the item uses something from another model that
 * the item's model does not reference. Items in the same model pass silently, as do items whose
 * model has a Reference accepting the other model.
 */
namespace Valsadex;

/// <summary>
/// <see cref="System.Collections.Generic.ICollection{T}"/> extensions.
/// </summary>
public static class ReferenceIssueExtensions
{
    public static async Task AssertModelReferenceAsync(this ICollection<Issue> issues, Item item, string member, Item referencedItem)
    {
        Model itemModel = item.GetAncestor<Model>()!;
        Model referencedModel = referencedItem.GetAncestor<Model>()!;
        if (itemModel == referencedModel || (await itemModel.FindItemsAsync<Reference>().NoSync())
                .Any(r => r.ReferencesModel(referencedModel))) return;        
        issues.Err($"Using {referencedItem} requires {itemModel} to reference {referencedModel}.", item, member);
    }
}
