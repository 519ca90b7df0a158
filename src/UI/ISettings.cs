/*
 * Key-based storage for bool and string settings, where each read takes a default supplied by the
 * caller.
 */
namespace Valsadex.UI;

public interface ISettings
{
    bool GetValueOrDefault(string key, bool defaultValue);
    void AddOrUpdateValue(string key, bool value);
    string? GetValueOrDefault(string key, string? defaultValue);
    void AddOrUpdateValue(string key, string? value);
}
