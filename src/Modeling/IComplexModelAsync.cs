/*
 * Declares asynchronous retrieval of a complex model's members and of its base.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valsadex.Modeling;

internal interface IComplexModelAsync
{
    Task<IEnumerable<IMemberModel>> GetMembersAsync();
    Task<IComplexModel> GetBaseAsync();
}
