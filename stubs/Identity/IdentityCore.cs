// Stand-in for Microsoft.AspNet.Identity.Core 2.x (not served by the package registry): the members BriveVex calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public interface IUser
    {
        string Id { get; }
        string UserName { get; set; }
    }

    /// <summary>
    /// Keeps users, their password hashes and their roles.
    /// </summary>
    public interface IUserStore<TUser> where TUser : class, IUser
    {
        Task CreateAsync(TUser user);
        Task UpdateAsync(TUser user);
        Task<TUser> FindByIdAsync(string userId);
        Task<TUser> FindByNameAsync(string userName);
        /// <summary>
        /// In this stub the password and role methods sit on the store interface itself; the
        /// library puts them on the separate IUserPasswordStore and IUserRoleStore interfaces.
        /// </summary>
        Task SetPasswordHashAsync(TUser user, string passwordHash);
        Task<string> GetPasswordHashAsync(TUser user);
        Task<IList<string>> GetRolesAsync(TUser user);
    }

    public class IdentityResult
    {
        public static readonly IdentityResult Success = new IdentityResult();

        public IdentityResult(params string[] errors)
        {
            Errors = errors;
        }

        /// <summary>
        /// Here success just means an empty error list, so any result built with no errors counts
        /// as success; in the library this constructor always gives a failed result.
        /// </summary>
        public bool Succeeded => !Errors.Any();
        public IEnumerable<string> Errors { get; }
    }

    public enum PasswordVerificationResult
    {
        Failed,
        Success,
        SuccessRehashNeeded
    }

    /// <summary>
    /// Identity 2 hashes: PBKDF2 (HMAC-SHA1, 1000 iterations), base64 of 0x00 | 16-byte salt | 32-byte subkey.
    /// </summary>
    public class PasswordHasher
    {
        public virtual string HashPassword(string password)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, 16, 1000))
            {
                var bytes = new byte[49];
                Buffer.BlockCopy(kdf.Salt, 0, bytes, 1, 16);
                Buffer.BlockCopy(kdf.GetBytes(32), 0, bytes, 17, 32);
                return Convert.ToBase64String(bytes);
            }
        }

        public virtual PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            if (hashedPassword == null)
                return PasswordVerificationResult.Failed;
            var bytes = Convert.FromBase64String(hashedPassword);
            if (bytes.Length != 49 || bytes[0] != 0)
                return PasswordVerificationResult.Failed;
            using (var kdf = new Rfc2898DeriveBytes(providedPassword, bytes.Skip(1).Take(16).ToArray(), 1000))
                return kdf.GetBytes(32).SequenceEqual(bytes.Skip(17)) ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
        }
    }

    /// <summary>
    /// Nothing asks it for a token; it only fills UserManager.UserTokenProvider.
    /// </summary>
    public class EmailTokenProvider<TUser> where TUser : class, IUser
    {
    }

    /// <summary>
    /// Empty in this stub; the library's class carries LoginProvider and ProviderKey.
    /// </summary>
    public sealed class UserLoginInfo
    {
    }

    public static class DefaultAuthenticationTypes
    {
        public const string ApplicationCookie = "ApplicationCookie";
    }

    /// <summary>
    /// A user name must be present, unique and, unless allowed otherwise, made of letters, digits, @, _ and dots.
    /// </summary>
    public class UserValidator<TUser> where TUser : class, IUser
    {
        private readonly UserManager<TUser> _manager;

        public UserValidator(UserManager<TUser> manager)
        {
            _manager = manager;
        }

        public bool AllowOnlyAlphanumericUserNames { get; set; } = true;

        public virtual async Task<IdentityResult> ValidateAsync(TUser user)
        {
            if (string.IsNullOrWhiteSpace(user.UserName))
                return new IdentityResult("Name cannot be null or empty.");
            if (AllowOnlyAlphanumericUserNames && !Regex.IsMatch(user.UserName, @"^[A-Za-z0-9@_\.]+$"))
                return new IdentityResult("User name " + user.UserName + " is invalid, can only contain letters or digits.");
            var owner = await _manager.FindByNameAsync(user.UserName);
            return owner != null && owner.Id != user.Id ? new IdentityResult("Name " + user.UserName + " is already taken.") : IdentityResult.Success;
        }
    }

    public class UserManager<TUser> where TUser : class, IUser
    {
        public UserManager(IUserStore<TUser> store)
        {
            Store = store;
            PasswordHasher = new PasswordHasher();
            UserValidator = new UserValidator<TUser>(this);
        }

        protected IUserStore<TUser> Store { get; }
        public PasswordHasher PasswordHasher { get; set; }
        public EmailTokenProvider<TUser> UserTokenProvider { get; set; }
        public UserValidator<TUser> UserValidator { get; set; }

        public virtual Task<TUser> FindByIdAsync(string userId) => Store.FindByIdAsync(userId);

        public virtual Task<TUser> FindByNameAsync(string userName) => Store.FindByNameAsync(userName);

        /// <summary>
        /// The user with this name and password, or null. A hash the hasher wants renewed is stored again in its current format.
        /// </summary>
        public virtual async Task<TUser> FindAsync(string userName, string password)
        {
            var user = await FindByNameAsync(userName);
            if (user == null)
                return null;
            var result = PasswordHasher.VerifyHashedPassword(await Store.GetPasswordHashAsync(user), password);
            if (result == PasswordVerificationResult.SuccessRehashNeeded)
                await SetPasswordAsync(user, password);
            return result == PasswordVerificationResult.Failed ? null : user;
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user)
        {
            var result = await UserValidator.ValidateAsync(user);
            if (result.Succeeded)
                await Store.CreateAsync(user);
            return result;
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            var result = ValidatePassword(password);
            if (!result.Succeeded)
                return result;
            await Store.SetPasswordHashAsync(user, PasswordHasher.HashPassword(password));
            return await CreateAsync(user);
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            var result = await UserValidator.ValidateAsync(user);
            if (result.Succeeded)
                await Store.UpdateAsync(user);
            return result;
        }

        public virtual async Task<IdentityResult> ChangePasswordAsync(string userId, string currentPassword, string newPassword)
        {
            var user = await FindUserAsync(userId);
            if (PasswordHasher.VerifyHashedPassword(await Store.GetPasswordHashAsync(user), currentPassword) == PasswordVerificationResult.Failed)
                return new IdentityResult("Incorrect password.");
            return await SetPasswordAsync(user, newPassword);
        }

        public virtual async Task<IdentityResult> AddPasswordAsync(string userId, string password)
        {
            var user = await FindUserAsync(userId);
            if (await Store.GetPasswordHashAsync(user) != null)
                return new IdentityResult("User already has a password set.");
            return await SetPasswordAsync(user, password);
        }

        public virtual async Task<IdentityResult> RemovePasswordAsync(string userId)
        {
            var user = await FindUserAsync(userId);
            await Store.SetPasswordHashAsync(user, null);
            return await UpdateAsync(user);
        }

        /// <summary>
        /// No store for outside logins here, so this always fails.
        /// </summary>
        public virtual Task<IdentityResult> AddLoginAsync(string userId, UserLoginInfo login) => Task.FromResult(new IdentityResult("External logins are not stored."));

        public virtual async Task<IList<string>> GetRolesAsync(string userId) => await Store.GetRolesAsync(await FindUserAsync(userId));

        public virtual async Task<ClaimsIdentity> CreateIdentityAsync(TUser user, string authenticationType)
        {
            // Only id, name and role claims are added here; the library's claims factory also adds
            // an identity-provider claim and, when the store supports it, the security stamp.
            var identity = new ClaimsIdentity(authenticationType, ClaimTypes.Name, ClaimTypes.Role);
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Id));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.UserName));
            foreach (var role in await Store.GetRolesAsync(user))
                identity.AddClaim(new Claim(ClaimTypes.Role, role));
            return identity;
        }

        private async Task<TUser> FindUserAsync(string userId) => await FindByIdAsync(userId) ?? throw new InvalidOperationException("UserId not found.");

        private async Task<IdentityResult> SetPasswordAsync(TUser user, string password)
        {
            var result = ValidatePassword(password);
            if (!result.Succeeded)
                return result;
            await Store.SetPasswordHashAsync(user, PasswordHasher.HashPassword(password));
            return await UpdateAsync(user);
        }

        /// <summary>
        /// The six-character minimum is fixed in this stub; the library takes the rule from
        /// UserManager's settable PasswordValidator, whose default has the same minimum.
        /// </summary>
        private static IdentityResult ValidatePassword(string password) =>
            string.IsNullOrWhiteSpace(password) || password.Length < 6 ? new IdentityResult("Passwords must be at least 6 characters.") : IdentityResult.Success;
    }

    public static class UserManagerExtensions
    {
        public static TUser FindById<TUser>(this UserManager<TUser> manager, string userId) where TUser : class, IUser => manager.FindByIdAsync(userId).GetAwaiter().GetResult();

        public static TUser FindByName<TUser>(this UserManager<TUser> manager, string userName) where TUser : class, IUser => manager.FindByNameAsync(userName).GetAwaiter().GetResult();
    }

    public static class IdentityExtensions
    {
        /// <summary>
        /// A null identity yields null here, where the library throws ArgumentNullException.
        /// </summary>
        public static string GetUserId(this IIdentity identity) => (identity as ClaimsIdentity)?.FindFirst(ClaimTypes.NameIdentifier)?.Value;

        public static string GetUserName(this IIdentity identity) => identity.Name;
    }
}
