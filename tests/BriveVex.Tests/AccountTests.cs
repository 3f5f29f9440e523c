/*
 * Exercises AccountController against a fresh TestDb per test, each seeded with a franchise.
 * Actions are called directly on controllers prepared by db.Ready, and sometimes given a caller's
 * user info. Results are checked through the HttpResponseModel that Answer unwraps and through
 * rows read back with db.Scalar. Most tests begin with Register, which signs up one test user with
 * the password Secret1!. Later steps sign in as that user, change rows under it with db.Execute,
 * and use the stored tokens and ids.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http.Results;
using BriveVex.Controllers;
using BriveVex.Models;
using BriveVex.ViewModels;
using BRASALIX.Models;
using Microsoft.AspNet.Identity;
using BriveVex.Helpers;
using Xunit;
using static BriveVex.Tests.TestDb;

namespace BriveVex.Tests
{
    /// <summary>
    /// Accounts. Mail views render only under the ASP.NET host, so here the mails fail after the
    /// rows are written; what the mails carry is read from the rows.
    /// </summary>
    public class AccountTests
    {
        /// <summary>
        /// Reads a property by reflection, because the sign-in answer's Data is only typed as
        /// object. A misspelt name makes GetProperty give null, and the call then throws.
        /// </summary>
        static object Get(object o, string name) => o.GetType().GetProperty(name).GetValue(o);

        /// <summary>
        /// The Register result is not checked here; if no user row was written, Guid.Parse fails on
        /// the null id instead.
        /// </summary>
        static async Task<Guid> Register(TestDb db)
        {
            await db.Ready(new AccountController()).Register(new RegisterViewModel { Email = "bob@example.com", Password = "Secret1!", FirstName = "Bob", LastName = "Ray" });
            return Guid.Parse((string)db.Scalar("SELECT Id FROM AspNetUsers WHERE UserName = 'bob@example.com'"));
        }

        /// <summary>
        /// Signs in as the registered user with the given password, so callers can try right and
        /// wrong passwords.
        /// </summary>
        static async Task<HttpResponseModel> SignIn(TestDb db, string password) =>
            Answer(await db.Ready(new AccountController()).usertoken(new LoginViewModel { Email = "bob@example.com", Password = password }));

        [Fact]
        public async Task RegisterStoresTheUserAndItsProfile()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var id = await Register(db);
                // The profile is created with the same id as the Identity user and starts
                // unconfirmed.
                Assert.Equal("Bob", db.Scalar("SELECT FirstName FROM UserProfiles WHERE id = @p0 AND EmailConfirmed = 0", id));
                // A second sign-up with the same email answers 404, and so does a new email whose
                // password is just "x".
                Assert.Equal(404, Answer(await db.Ready(new AccountController()).Register(new RegisterViewModel { Email = "bob@example.com", Password = "x" })).StatusCode);
                Assert.Equal(404, Answer(await db.Ready(new AccountController()).Register(new RegisterViewModel { Email = "amy@example.com", Password = "x" })).StatusCode);
            }
        }

        [Fact]
        public async Task VerifyConfirmsTheMailedToken()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var id = await Register(db);
                // An encoded user id is not the confirmation token, so this call must leave the
                // profile unconfirmed; only the token stored in PasswordResetToken confirms it.
                db.Ready(new AccountController()).RegisterConfirmation(ShortGuid.Encode(id.ToString()));
                Assert.Equal(false, db.Scalar("SELECT EmailConfirmed FROM UserProfiles WHERE id = @p0", id));
                Assert.Equal(200, Answer(db.Ready(new AccountController()).RegisterConfirmation((string)db.Scalar("SELECT PasswordResetToken FROM AspNetUsers"))).StatusCode);
                Assert.Equal(true, db.Scalar("SELECT EmailConfirmed FROM UserProfiles WHERE id = @p0", id));
            }
        }

        [Fact]
        public async Task SignInReturnsATokenAndCarriesTheCartOver()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var id = await Register(db);
                // A cart stored under the seed's user id stands for what the caller had before
                // signing in.
                db.Execute("INSERT INTO Carts (Id, Data) VALUES (@p0, '<ShoppingCart><Items><CartItem><Qty>2</Qty><TaxRate1>0.08</TaxRate1><Name>Pizza</Name><SoldPrice>9.99</SoldPrice></CartItem></Items></ShoppingCart>')", Seed.UserId);
                Assert.Equal(404, (await SignIn(db, "wrong")).StatusCode);
                // Only the correct password yields an answer whose Data has an Accesstoken, which
                // CheckToken then accepts.
                var token = (string)Get((await SignIn(db, "Secret1!")).Data, "Accesstoken");
                Assert.IsType<OkResult>(db.Ready(new AccountController(), Seed.UserInfo(token: token)).CheckToken());
                Assert.Equal(Seed.FranchiseId, db.Scalar("SELECT FranchiseId FROM UserProfiles WHERE id = @p0", id));
                // group_concat over every cart row equals the user's id, so after sign-in exactly
                // one cart exists and it is keyed by the signed-in user.
                Assert.Equal(id.ToString(), db.Scalar("SELECT group_concat(Id) FROM Carts"));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task CheckTokenAcceptsOnlyTokensOfAProfile(bool profile)
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                // With false, the token is generated for a random id that has no profile, and
                // CheckToken must reject it even though the token itself is well formed.
                var id = profile ? await Register(db) : Guid.NewGuid();
                var result = db.Ready(new AccountController(), Seed.UserInfo(token: TokenManager.GenerateToken("bob@example.com", id.ToString()))).CheckToken();
                Assert.Equal(profile, result is OkResult);
            }
        }

        [Theory]
        [InlineData(false, "Secret1!", PasswordVerificationResult.Success)]
        [InlineData(false, "Secret2!", PasswordVerificationResult.Failed)]
        [InlineData(true, "Secret1!", PasswordVerificationResult.SuccessRehashNeeded)]
        [InlineData(true, "Secret2!", PasswordVerificationResult.Failed)]
        public void PasswordHasherReadsIdentityAndOldSqlHashes(bool sql, string password, PasswordVerificationResult expected)
        {
            var hasher = new SQLPasswordHasher();
            var salt = Encoding.ASCII.GetBytes("0123456789abcdef");
            // Builds a hash in the older SQL form: base64 of SHA-1 over the 16 salt bytes followed
            // by the password in UTF-16, then "|1|" and the base64 salt. The right password then
            // verifies as SuccessRehashNeeded, so it can be upgraded, while a hash from
            // HashPassword verifies as plain Success.
            var hash = sql
                ? Convert.ToBase64String(SHA1.Create().ComputeHash(salt.Concat(Encoding.Unicode.GetBytes("Secret1!")).ToArray())) + "|1|" + Convert.ToBase64String(salt)
                : hasher.HashPassword("Secret1!");
            Assert.Equal(expected, hasher.VerifyHashedPassword(hash, password));
        }

        [Fact]
        public async Task GetUserProfileFindsTheCallersProfile()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var id = await Register(db);
                // Without user info the action cannot tell whose profile to load and answers 400.
                Assert.Equal(400, Answer(db.Ready(new AccountController()).GetUserProfile()).StatusCode);
                // The user info here is an anonymous object with only UserId and Franchise.
                var user = (UserProfile)Answer(db.Ready(new AccountController(), new { UserId = id, Franchise = Seed.FranchiseId }).GetUserProfile()).Data;
                Assert.Equal("Bob", user.FirstName);
            }
        }

        [Fact]
        public async Task EditProfileStoresPhoneAndAddressAsDefaults()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var id = await Register(db);
                // Changing the email to another address is refused, and so is a profile with no
                // id; the next check shows neither call created or renamed an Identity user.
                Assert.Equal(404, Answer(await db.Ready(new AccountController()).EditProfile(new UserProfile { id = id, FranchiseId = Seed.FranchiseId, Email = "amy@example.com" })).StatusCode);
                Assert.Equal(404, Answer(await db.Ready(new AccountController()).EditProfile(new UserProfile { FranchiseId = Seed.FranchiseId, FirstName = "Amy" })).StatusCode);
                Assert.Equal("bob@example.com", db.Scalar("SELECT group_concat(UserName) FROM AspNetUsers"));
                var user = new UserProfile { id = id, FranchiseId = Seed.FranchiseId, FirstName = "Bobby", Email = "bob@example.com", Phone = new Phone { AreaCode = "212", Number = "555-0101" }, Address = new Address { Street = "5 Penn Plaza", City = "New York", State = "NY", Zip = "10001", Country = "US" } };
                var token = (string)Get((await SignIn(db, "Secret1!")).Data, "Accesstoken");
                // Adds an address owned by a random other user. The edit below points at it by id,
                // must be refused, and must leave that row's street as it was.
                db.Execute("INSERT INTO Addresses (UserId, Type, Street, City, State, Zip, Country, NotActive, LastUpdatedOn, IsDefaultAddress) VALUES (@p0, 'Home', '9 Elm St', 'New York', 'NY', '10001', 'US', 0, '2026-01-01 00:00:00', 0)", Guid.NewGuid());
                var theirs = new UserProfile { id = id, FranchiseId = Seed.FranchiseId, Email = "bob@example.com", Address = new Address { id = Convert.ToInt32(db.Scalar("SELECT MAX(id) FROM Addresses")), Street = "5 Penn Plaza", City = "New York", State = "NY", Zip = "10001", Country = "US" } };
                Assert.Equal(404, Answer(await db.Ready(new AccountController(), Seed.UserInfo(token: token)).EditProfile(theirs)).StatusCode);
                Assert.Equal("9 Elm St", db.Scalar("SELECT Street FROM Addresses WHERE id = (SELECT MAX(id) FROM Addresses)"));
                Assert.Equal(200, Answer(await db.Ready(new AccountController(), Seed.UserInfo(token: token)).EditProfile(user)).StatusCode);
                // The joins require that both default ids point at rows owned by the user, so this
                // checks that the phone and address were saved as the user's own defaults, not
                // only that the rows exist.
                Assert.Equal("Bobby 555-0101 5 Penn Plaza", db.Scalar("SELECT u.FirstName || ' ' || p.Number || ' ' || a.Street FROM UserProfiles u JOIN Phones p ON p.id = u.PhoneDefault AND p.UserId = u.id JOIN Addresses a ON a.id = u.AddressDefault AND a.UserId = u.id"));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task ChangePasswordChangesOrAddsIt(bool hasPassword)
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var id = await Register(db);
                var info = Seed.UserInfo(token: TokenManager.GenerateToken("bob@example.com", id.ToString()));
                if (!hasPassword)
                {
                    // With the hash cleared the user has no password. The call without user info
                    // answers 400, and the one whose model state was made invalid by validating an
                    // empty view model answers 404.
                    db.Execute("UPDATE AspNetUsers SET PasswordHash = NULL");
                    Assert.Equal(400, Answer(await db.Ready(new AccountController()).ChangePassword(id.ToString(), new ChangePasswordViewModel { NewPassword = "NewPass2" })).StatusCode);
                    var controller = db.Ready(new AccountController(), info);
                    controller.Validate(new ChangePasswordViewModel());
                    Assert.Equal(404, Answer(await controller.ChangePassword(id.ToString(), new ChangePasswordViewModel())).StatusCode);
                }
                // The same request and message are expected whether a password existed or not.
                var result = Answer(await db.Ready(new AccountController(), info).ChangePassword(id.ToString(), new ChangePasswordViewModel { OldPassword = "Secret1!", NewPassword = "NewPass2" }));
                Assert.Equal("Your password has been changed.", result.Data);
                db.NewRequest();
                // The new password is checked through UserManager.Instance after db.NewRequest,
                // outside the controller that changed it.
                Assert.NotNull(await UserManager.Instance.FindAsync("bob@example.com", "NewPass2"));
            }
        }

        [Theory]
        [InlineData("Reset3!", "Reset3!", false, 200)]
        [InlineData("Reset3!", "Other4!", false, 404)]
        [InlineData("Reset3!", "Reset3!", true, 404)]
        [InlineData("abc", "abc", false, 404)]
        public async Task ResetPasswordTokenSetsANewPassword(string password, string confirm, bool expired, int status)
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                await Register(db);
                // Asks for a reset by email only; the reset token is then read from the user row.
                await db.Ready(new AccountController()).ResetPassword(null, null, "bob@example.com");
                if (expired)
                    db.Execute("UPDATE AspNetUsers SET PasswordResetTokenExpirationDate = @p0", DateTime.UtcNow.AddHours(-1));
                var token = (string)db.Scalar("SELECT PasswordResetToken FROM AspNetUsers");
                Assert.Equal(status, Answer(await db.Ready(new AccountController()).PostResetPassword(token, null, password, confirm)).StatusCode);
                // A successful reset lets the new password sign in. A failed one, through a
                // mismatched confirmation, an expired token or the short password "abc", must
                // leave it unusable and keep the old password working.
                Assert.Equal(status, (await SignIn(db, password)).StatusCode);
                if (status == 404)
                    Assert.Equal(200, (await SignIn(db, "Secret1!")).StatusCode);
            }
        }

        [Theory]
        [InlineData(true, 200)]
        [InlineData(false, 404)]
        public async Task DaltaRiaAuthenicationNeedsARole(bool role, int status)
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var id = await Register(db);
                // Inserts a role row and its link to the user. Without it, valid credentials still
                // answer 404 from this sign-in.
                if (role)
                    db.Execute("INSERT INTO AspNetRoles VALUES ('r1', 'Driver'); INSERT INTO AspNetUserRoles VALUES (@p0, 'r1')", id);
                Assert.Equal(status, Answer(await db.Ready(new AccountController()).DaltaRiaAuthenication(new LoginViewModel { Email = "bob@example.com", Password = "Secret1!" })).StatusCode);
            }
        }
    }
}
