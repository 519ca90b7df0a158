/*
 * Declares asynchronous string storage by key, with single-key and full removal.
 */
using System.Threading.Tasks;

namespace Valsadex;

public interface ISecureStorage
{
    Task SetAsync(string key, string value);
    Task<string> GetAsync(string key);
    void Remove(string key);
    void RemoveAll();
}
