/*
 * Blob entity: UpdateBlob keeps the given stream as BlobContent, then calls the parameterless
 * UpdateBlob.
 */
namespace Valsadex
{
    public class BlobEntity: Entity, IBlob
    {
        public BlobModel BlobModel => (BlobModel)ItemType;

        public Stream? BlobContent { get; private set; }

        public void UpdateBlob(Stream content)
        {
            BlobContent = content;
            this.UpdateBlob();
        }
    }
}
