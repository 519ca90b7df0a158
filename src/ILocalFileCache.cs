/*
 * Declares opening named files as streams, either for writing or for reading.
 */
using System.IO;

namespace Valsadex;

public interface ILocalFileCache
{
    Stream OpenForWriting(string fileName);
    Stream OpenForReading(string fileName);
}
