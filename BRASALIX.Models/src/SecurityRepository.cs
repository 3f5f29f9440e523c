/*
 * Issues and checks access tokens that expire 20 minutes after issue, saving each token to the
 * database at once (the second argument of Add is true). When a cache provider is present the
 * token is also kept in the cache under its id string.
 */
using System;
using System.Linq;

namespace BRASALIX.Models
{
    public class SecurityRepository : EFRepositoryWithCache<SecurityToken>
    {
        public SecurityRepository(System.Data.Entity.DbContext dbContext) : base(null, dbContext) { }

        public SecurityRepository(ICacheProvider cache, System.Data.Entity.DbContext dbContext) : base(cache, dbContext)
        { }

        public Guid AwardToken(Guid userID, string ip)
        {
            var token = new SecurityToken
            {
                Id = Guid.NewGuid(),
                CreatedOn = DateTime.UtcNow,
                IPAddress = ip,
                UserId = userID,
                ExpiresOn = DateTime.UtcNow.AddMinutes(20)
            };

            Add(token, true);

            if (Cache != null)
            {
                Cache.Set(token.Id.ToString(), token, 20, true);
            }

            return token.Id;
        }

        /// <summary>
        /// With a cache, a cached token is judged by its expiry alone; on a miss the token is
        /// looked up among unexpired rows and, if found, cached with 1440 before returning true.
        /// Otherwise validity is whether an unexpired row with that id exists.
        /// </summary>
        public bool ValidToken(Guid id, string ip = null)
        {
            if (Cache != null)
            {
                var token = Cache.Get(id.ToString()) as SecurityToken;

                if (token != null) return token.ExpiresOn > DateTime.UtcNow;

                token = DbSet.Where(t => (t.Id == id) && (t.ExpiresOn > DateTime.UtcNow)).SingleOrDefault();

                if (token != null)
                {
                    Cache.Set(token.Id.ToString(), token, 1440, true);
                    return true;
                }
            }

            return DbSet.Any(t => (t.Id == id) && (t.ExpiresOn > DateTime.UtcNow));
        }
    }
}
