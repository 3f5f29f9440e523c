/*
 * Extends the ASP.NET Identity user with membership-style tracking fields. It also binds
 * Identity's Entity Framework context to the name "BRASALIXEntities".
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using System;
using System.Threading.Tasks;

namespace BriveVex.Models
{
    public class ApplicationUser : IdentityUser
    {
        /// <summary>
        /// The four non-nullable dates are set to local now, so a new user never starts with
        /// DateTime.MinValue. The nullable lockout and attempt fields stay null until something
        /// sets them.
        /// </summary>
        public ApplicationUser()
        {
            CreateDate = DateTime.Now;
            LastLoginDate = DateTime.Now;
            LastActivityDate = DateTime.Now;
            LastPasswordChangedDate = DateTime.Now;
        }

        public DateTime LastActivityDate { get; set; }

        public Boolean? IsLockedOut { get; set; }

        public DateTime CreateDate { get; set; }

        public DateTime LastLoginDate { get; set; }

        public DateTime LastPasswordChangedDate { get; set; }

        public DateTime? LastLockoutDate { get; set; }

        public int? FailedPasswordAttemptCount { get; set; }

        public DateTime? FailedPasswordAttemptWindowStart { get; set; }

        public string PasswordResetToken { get; set; }
        public DateTime? PasswordResetTokenExpirationDate { get; set; }

        /// <summary>
        /// Builds a claims identity for this user through the manager, using the application-cookie
        /// authentication type.
        /// </summary>
        public async Task<System.Security.Claims.ClaimsIdentity> GenerateUserIdentityAsync(UserManager<ApplicationUser> manager)
        {
            var userIdentity = await manager.CreateIdentityAsync(this, DefaultAuthenticationTypes.ApplicationCookie);
            return userIdentity;
        }
    }
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        /// <summary>
        /// The name passed to the base DbContext constructor selects the connection string or
        /// database that holds the Identity tables.
        /// </summary>
        public ApplicationDbContext()
            : base("BRASALIXEntities")
        {
        }

    }
}
