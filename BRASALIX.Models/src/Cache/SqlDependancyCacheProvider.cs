using System.Runtime.Caching;

namespace BRASALIX.Models
{
    /// <summary>
    /// Cache for one table's data. SQL Server's change notifications have no SQLite counterpart, so
    /// entries end by their time or Invalidate; each table keeps its own entries.
    /// </summary>
    public class SqlDependancyCacheProvider : MemoryCacheProvider
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, MemoryCache> caches =
            new System.Collections.Concurrent.ConcurrentDictionary<string, MemoryCache>();
        private readonly MemoryCache cache;

        public SqlDependancyCacheProvider(string dbEntryName, string tableName)
        {
            cache = caches.GetOrAdd(dbEntryName + "." + tableName, name => new MemoryCache(name));
        }

        protected override MemoryCache Cache
        {
            get { return cache; }
        }
    }
}
