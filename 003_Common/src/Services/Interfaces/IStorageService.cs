/*
 * String key-value store with lookup, write, removal, existence check and full clearing.
 */
namespace Common.Services.Interfaces
{
    public interface IStorageService
    {
        string Get(string key);

        void Set(string key, string val);

        void Remove(string key);

        bool ContainsKey(string key);

        void ClearAll();
    }
}
