/*
 * Declares two methods that each return a sequence of Serializer.Accessor objects.
 */
using System.Collections.Generic;

namespace Valsadex;
public interface IVirtualMemberAccess {
    public IEnumerable<Serializer.Accessor> GetAllAccessors();

    public IEnumerable<Serializer.Accessor> GetAccessorsForNotNullValues();
}
