namespace BRASALIX.Models
{
    /// <summary>
    /// Cache named by a Redis configuration string. No Redis server is run: entries are kept in
    /// process, shared by every provider of the same configuration.
    /// </summary>
    public class CacheManagerProvider : SqlDependancyCacheProvider
    {
        public string redisConfig;

        public CacheManagerProvider(string redisConfig, int cacheTime) : base("Redis", redisConfig)
        {
            this.redisConfig = redisConfig;
        }
    }
}
