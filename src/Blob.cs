/*
 * Models a blob item whose content is read from the file named by Name.
 */
using System.IO;
using System.Threading.Tasks;

namespace Valsadex;

public class Blob: NamedItem, IBlob
{
   /// <summary>
   /// Each access opens a new read stream that the caller must dispose.
   /// </summary>
   public Stream BlobContent => File.Open(Name, FileMode.Open, FileAccess.Read);

   protected internal override Task OnAddedAsync(Item clonedFrom)
   {
      using (BlobContent)
      {
         (this as IBlob).UpdateBlob();
         return base.OnAddedAsync(clonedFrom);
      }
   }
}

public class BlobModel: EntityModel
{
   public BlobModel() => typeName = "blob";
}
