// Stand-in for Microsoft.AspNet.Identity.EntityFramework 2.x (not served by the package registry): users in
// AspNetUsers through EF6, roles read from AspNetRoles and AspNetUserRoles.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUser : IUser
    {
        public IdentityUser()
        {
            Id = Guid.NewGuid().ToString();
        }

        public string Id { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Only id, name and hash exist here; the library's IdentityUser also has e-mail, security
        /// stamp, roles, claims and logins.
        /// </summary>
        public string PasswordHash { get; set; }
    }

    public class IdentityDbContext<TUser> : DbContext where TUser : IdentityUser
    {
        public IdentityDbContext(string nameOrConnectionString)
            : base(nameOrConnectionString)
        {
        }

        public virtual IDbSet<TUser> Users { get; set; }

        /// <summary>
        /// Only the user table is mapped; the library's context also maps roles, user roles, claims
        /// and logins.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<TUser>().ToTable("AspNetUsers");
        }
    }

    /// <summary>
    /// Saves each change at once; reads and writes run synchronously, so the sync extensions cannot deadlock.
    /// </summary>
    public class UserStore<TUser> : IUserStore<TUser> where TUser : IdentityUser
    {
        private readonly DbContext _context;

        public UserStore(DbContext context)
        {
            _context = context;
        }

        public Task CreateAsync(TUser user)
        {
            _context.Set<TUser>().Add(user);
            return Save();
        }

        public Task UpdateAsync(TUser user)
        {
            _context.Entry(user).State = EntityState.Modified;
            return Save();
        }

        public Task<TUser> FindByIdAsync(string userId) => Task.FromResult(_context.Set<TUser>().FirstOrDefault(u => u.Id == userId));

        public Task<TUser> FindByNameAsync(string userName) => Task.FromResult(_context.Set<TUser>().FirstOrDefault(u => u.UserName == userName));

        public Task SetPasswordHashAsync(TUser user, string passwordHash)
        {
            user.PasswordHash = passwordHash;
            return Task.CompletedTask;
        }

        public Task<string> GetPasswordHashAsync(TUser user) => Task.FromResult(user.PasswordHash);

        public Task<IList<string>> GetRolesAsync(TUser user) => Task.FromResult<IList<string>>(_context.Database.SqlQuery<string>(
            "SELECT r.Name FROM AspNetUserRoles ur JOIN AspNetRoles r ON r.Id = ur.RoleId WHERE ur.UserId = {0}", user.Id).ToList());

        private Task Save()
        {
            _context.SaveChanges();
            return Task.CompletedTask;
        }
    }
}
