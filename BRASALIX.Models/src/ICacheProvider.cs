/*
 * Contract for a string-keyed object cache with lookup, storage, presence check and invalidation.
 */
namespace BRASALIX.Models
{
    public interface ICacheProvider
    {
        object Get(string key);

        void Set(string key, object data, int cacheTime = 1440, bool IsSliding = true);

        bool IsSet(string key);

        void Invalidate(string key);
    }
}
