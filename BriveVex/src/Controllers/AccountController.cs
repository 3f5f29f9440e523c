/*
 * Serves the account endpoints of a Web API: password login that issues an access token,
 * registration with a confirmation mail, email confirmation, password change, profile editing,
 * password reset by mailed token, role-gated login, token checks and profile and franchise lookup.
 * Each endpoint works against two shared singletons: UserManager.Instance for identity users and
 * passwords, and Uow.Instance for UserProfile, Address and Phone rows, where a profile's id is the
 * identity user's id parsed as a Guid. They also read base-controller state: theCart, Franchise,
 * CurrentUser, AccessToken and the Response envelope. Results are returned through Ok(...) with
 * success, not-found or failure carried inside the Response payload, and most endpoints turn
 * caught exceptions into OnFailure with the exception message. On login, MangeOrderType runs
 * before SignInAsync, so the cart's order type can then overwrite the one derived from the
 * profile's default address and store.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Filters;
using BriveVex.Controllers.Base;
using BriveVex.Filters;
using BriveVex.Helpers;
using BriveVex.Mailers;
using BriveVex.Models;
using BriveVex.ViewModels;
using Microsoft.AspNet.Identity;
using BRASALIX.Models;
using Web.Utility;


namespace BriveVex.Controllers
{
    /// <summary>
    /// Every route is an explicit attribute route under api/account, and shared request state comes
    /// from BaseApiController.
    /// </summary>
    public class AccountController : BaseApiController
    {
        public AccountController()
        {
        }

        #region User Login

        /// <summary>
        /// Checks email and password through FindAsync, loads the matching profile, builds a token
        /// from the login name and identity id, then sets the order type and migrates the session
        /// cart before answering; a null user gives OnNotFound, and any exception, including a
        /// missing profile, ends as OnFailure.
        /// </summary>
        [Route("api/account/usertoken")]
        [HttpPost]
        public async Task<IHttpActionResult> usertoken(LoginViewModel model)
        {
            try
            {
                var username = model.Email;
                var password = model.Password;

                var user = await UserManager.Instance.FindAsync(username, password);

                if (user != null)
                {
                    // Get user profile by id that came from Appliaction user
                    var userProfile =
                        Uow.Instance.RepoOf<UserProfile>().GetById(Guid.Parse(user.Id));

                    // assume Email
                    if (userProfile.Email == null)
                        userProfile.Email = user.UserName;

                    var token = TokenManager.GenerateToken(username, user.Id);

                    var isValidToken =
                        TokenManager.ValidateToken(token);

                    var claimValueByType =
                        TokenManager.ClaimValueByType(token, "http://schemas.microsoft.com/ws/2008/06/identity/claims/serialnumber");
                    // Order matters: SignInAsync runs next and can replace the OrderTypeId set
                    // here with the cart's when the cart belongs to someone else.
                    MangeOrderType(userProfile, userProfile.AddressDefault, userProfile.StoreDefault);
                    await SignInAsync(userProfile, model.RememberMe);


                    //return token and id to be used in client side for ValidateUserByToken ...
                    object set = new
                    {
                        Accesstoken = token,
                        UserProfile = new UserProfileViewModel(userProfile)
                    };
                    // The client keeps Accesstoken and sends it back on later calls, where the
                    // base controller exposes it as AccessToken.
                    return Ok(Response.OnSuccess(set));
                }
                // username and password were not valid...
                return Ok(Response.OnNotFound("Login was unsuccessful. Please correct the errors and try again.\nThe account email or password provided is incorrect."));
            }
            catch (Exception e)
            {
                return Ok(Response.OnFailure(e.Message));
            }
        }

        /// <summary>
        /// Sets OrderTypeId on the given profile and returns the same instance without saving it.
        /// It is left unchanged when the address id is null or 0 or the store id is null or empty.
        /// Example: address 5 with default store S, where GetStoresByAddress(5, ...) lists S, gives
        /// Delivery. If S is not listed, or the address still has no location after geocoding, it
        /// gives the value 2.
        /// </summary>
        public UserProfile MangeOrderType(UserProfile User, int? id, Guid? Storeid)
        {

            if (id == null || id == 0)
                return User;
            if (Storeid == null || Storeid == Guid.Empty)
                return User;
            // The result is used without a null check, so an address id with no row ends in an
            // exception for the caller.
            var address = Uow.Instance.RepoOf<Address>().GetById(id.Value);
            if(address.Location == null)
            {
                // Geocoding is tried only when no location is stored, and Location is tested again
                // afterwards because the call may still leave it empty.
                GeoCoder.GeoCode(address, true);
            }
            if(address.Location != null)
            {
                // The store list is built for the current user's franchise, passed as a string,
                // and only membership of the default store is tested.
                var stres = Uow.Instance.GetStoresByAddress(id.Value, 0, CurrentUser.FranchiseId.ToString());
                if (stres.Contains(Storeid.Value))
                {
                    User.OrderTypeId = (int)OrderTypes.Delivery;
                }
                else
                {
                    User.OrderTypeId = 2; 
                }
            }
            else
            {
                User.OrderTypeId = 2;
            }
            return User;
        }
        /// <summary>
        /// Stamps the last login and activity times on the identity user. Then, if the session cart
        /// does not belong to this profile yet, it moves the profile to the current franchise when
        /// needed, copies the cart's order type and migrates a non-empty cart. Exceptions are
        /// rethrown to usertoken, which reports them as OnFailure.
        /// </summary>
        private async Task SignInAsync(UserProfile userProfile, bool isPersistent)
        {
            try
            {
                var user = await UserManager.Instance.FindByIdAsync(userProfile.id.ToString());
                user.LastLoginDate = DateTime.UtcNow;
                user.LastActivityDate = DateTime.UtcNow;
                await UserManager.Instance.UpdateAsync(user);
                // A cart whose id already equals the profile id is taken as already belonging to
                // this user, so none of the migration steps run.
                if (theCart.id != userProfile.id)
                {
                    if (userProfile.FranchiseId != Franchise.id)
                    {
                        userProfile.FranchiseId = Franchise.id;
                        // The default store falls back to AppSettings.MasterStoreID when the cart
                        // or its store is null.
                        userProfile.StoreDefault = theCart?.Store?.id ?? AppSettings.MasterStoreID;
                        Uow.Instance.RepoOf<UserProfile>().Update(userProfile, true);                       
                    }
                    userProfile.OrderTypeId = theCart.OrderTypeId;
                    var shoppingCart = theCart;
                    // An empty cart (CartQty 0) is not saved or migrated.
                    if (shoppingCart.CartQty != 0)
                    {
                        // The profile is saved before MigrateCart so that the cart is moved onto a
                        // stored user.
                        SaveIfAuthUser(userProfile);
                        shoppingCart.MigrateCart(userProfile);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        #endregion

        #region User Registration
        //
        // POST: /api/Account/Register
        [Route("api/account/register")]
        [HttpPost]
        public async Task<IHttpActionResult> Register(RegisterViewModel model)
        {
            try
            {
                // Invalid input returns every model-state error message joined with "; " as a
                // not-found result.
                if (ModelState.IsValid)
                {
                    // Accounts use the email as UserName, so a name lookup is the duplicate check.
                    var existingUSer = await UserManager.Instance.FindByNameAsync(model.Email);

                    if (!(existingUSer is null))
                        return Ok(Response.OnNotFound("Account already exists for this email,"));
                    var userProfile =
                        await CreateAccountAsync(model.Email, model.Password, model.FirstName, model.LastName);
                    // CreateAccountAsync returns null when identity creation fails, which maps to
                    // the "could not be created" message.
                    return Ok(userProfile == null ? Response.OnNotFound("Account could not be created.") : Response.OnSuccess(userProfile));
                }
                else
                {
                    // If we got this far, something failed, redisplay form
                    var msg = string.Join("; ",
                        ModelState.Values.SelectMany(x => x.Errors).Select(x => x.ErrorMessage));
                    return Ok(Response.OnNotFound(msg));
                }
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        //
        // GET: /api/Account/verify
        [Route("api/account/verify")]
        [HttpPost]
        public IHttpActionResult RegisterConfirmation(string token)
        {
            try
            {
                // The confirmation token is matched against PasswordResetToken, the column
                // CreateAccountAsync fills at registration. SingleOrDefault throws if two users
                // share a token, and that surfaces as OnFailure.
                var identityUser = token == null ? null : new ApplicationDbContext().Users.SingleOrDefault(u => u.PasswordResetToken == token);
                var userProfile = identityUser == null ? null : Uow.Instance.RepoOf<UserProfile>().GetById(Guid.Parse(identityUser.Id));

                if (userProfile != null)
                {
                    // Confirmation is recorded on the profile row, not on the identity user.
                    userProfile.EmailConfirmed = true;
                    Uow.Instance.RepoOf<UserProfile>().Update(userProfile, true);
                    var myObj = new {messege = "Email Confirmation Succeed",Success = ResourceManager.Instance["Resource"]["EmailConfirmationSucceedMessage"] };
                    return Ok(Response.OnSuccess(myObj));
                }
                else
                {
                    // A failed confirmation is still wrapped in OnSuccess, so clients tell the
                    // outcomes apart by the "failed" versus "Success" key in the payload.
                    var myObj = new { messege = "Email Confirmation Failed", failed = ResourceManager.Instance["Resource"]["EmailConfirmationFaildMessage"] };
                    return Ok(Response.OnSuccess(myObj));
                }
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        //
        // POST: /api/Account/ChangePassword
        [Route("api/account/changepassword")]
        [HttpPost]
        public async Task<IHttpActionResult> ChangePassword(string userId, ChangePasswordViewModel model)
        {
            try
            {
                // Whether a password hash exists decides between changing a password, which needs
                // the old one, and adding a first password.
                bool hasPassword = HasPassword(userId);
                if (hasPassword)
                {
                    if (ModelState.IsValid)
                    {
                        // ChangePasswordAsync checks OldPassword itself, so a wrong old password
                        // comes back as a failed result, not an exception.
                        IdentityResult result =
                            await UserManager.Instance.ChangePasswordAsync(userId, model.OldPassword, model.NewPassword);

                        if (result.Succeeded)
                        {
                            return Ok(Response.OnSuccess("Your password has been changed."));
                        }
                        // If we got this far, something failed, redisplay form
                        return Ok(Response.OnNotFound("User Password not match or something missing"));
                    }
                    else
                    {
                        var msg = string.Join("; ",
                             ModelState.Values.SelectMany(x => x.Errors).Select(x => x.ErrorMessage));
                        return Ok(Response.OnNotFound(msg));
                    }
                }
                else
                {
                    // User did not have a password so they need to add one rather than change it
                    var Response = this.Response;
                    if (ModelState.IsValid)
                    {
                        // A first password is added only when the caller's token resolves to the
                        // same profile id as userId; otherwise a failed IdentityResult is built. A
                        // userId that is not a Guid throws FormatException, which the outer catch
                        // reports.
                        IdentityResult result = Common.GetUserProfileByToken(AccessToken)?.id == new Guid(userId)
                            ? await UserManager.Instance.AddPasswordAsync(userId, model.NewPassword)
                            : new IdentityResult("UserId not found.");

                        if (result.Succeeded)
                        {
                            // This branch fills the Response envelope's status, data and error
                            // fields directly instead of using the OnSuccess/OnNotFound helpers;
                            // the HTTP status is still 200 through Ok.
                            Response.StatusCode = (int)HttpStatusCode.OK;
                            Response.Data = "Your password has been changed.";
                            return Ok(Response);
                        }
                        else
                        {
                            Response.Error = "User Password not match or something missing";
                            Response.StatusCode = (int)HttpStatusCode.BadRequest;
                            return Ok(Response);
                        }
                    }

                    else
                    {
                        var msg = string.Join("; ",
                    ModelState.Values.SelectMany(x => x.Errors).Select(x => x.ErrorMessage));
                        Response.Error = msg ?? "";
                        Response.StatusCode = (int)HttpStatusCode.NotFound;
                        return Ok(Response);
                    }


                }
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }
        /// <summary>
        /// An unknown user id gives false through the null-conditional, so it takes the
        /// add-password branch of ChangePassword.
        /// </summary>
        private bool HasPassword(string UserId)
        {
            var user = UserManager.Instance.FindById(UserId);
            return user?.PasswordHash != null;
        }


        /// <summary>
        /// Creates the identity user and profile only when no user has this email as UserName,
        /// sends the confirmation mail, optionally links an external login, and returns the
        /// profile. For an existing user it skips creation and loads that user's profile, which may
        /// be null. Exceptions from saving the profile or sending the mail propagate, and by then
        /// the identity user already exists.
        /// </summary>
        private async Task<UserProfile> CreateAccountAsync(string email, string password, string firstName, string lastName, UserLoginInfo login = null)
        {
            UserProfile userProfile = null;

            var user = await UserManager.Instance.FindByNameAsync(email);
            if (user == null)
            {
                // ShortGuid.NewGuid() is used as the PasswordResetToken, and RegisterConfirmation
                // later matches the mailed confirmation token against it.
                user = new ApplicationUser { UserName = email, PasswordResetToken = ShortGuid.NewGuid() };
                // An empty password creates a user with no hash, as EditProfile does for new
                // accounts; HasPassword is then false, so ChangePassword adds a password instead
                // of changing one.
                var result = string.IsNullOrEmpty(password) ? await UserManager.Instance.CreateAsync(user) : await UserManager.Instance.CreateAsync(user, password);
                if (result.Succeeded)
                {
                    // create userprofile
                    userProfile = new UserProfile
                    {
                        id = Guid.Parse(user.Id),
                        LastName = lastName,
                        FirstName = firstName,
                        Email = user.UserName,
                        EmailConfirmed = false,
                        EmailValidated = false
                    };

                    try
                    {
                        Uow.Instance.RepoOf<UserProfile>().Add(userProfile, true);

                        await new UserMailer()
                            .AccountEmail(EmailTemplate.AccountConfirmation, userProfile.FullName, userProfile.Email,
                                user.PasswordResetToken)
                            .SendAsync();
                        
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                else
                {
                    return null;
                }
            }
            // Linking an external login applies to both new and existing users, and a failed link
            // returns null even when the account was just created.
            if (login != null)
            {
                var result = await UserManager.Instance.AddLoginAsync(user.Id, login);
                if (!result.Succeeded)
                {
                    return null;
                }
            }
            // Only the existing-user path reaches this with a null profile, so it reads the stored
            // profile by the identity id.
            if (userProfile == null)
            {
                userProfile = Uow.Instance.RepoOf<UserProfile>().GetById(Guid.Parse(user.Id));
            }
            return userProfile;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        #endregion

        #region EditProfile

        /// <summary>
        /// Validates and saves a posted profile. With a non-empty id it updates that user's phone,
        /// address, login name and profile. With an empty id it looks up an account by email and
        /// creates a password-less one if none exists. Ownership checks against the token and
        /// stored rows run before any write.
        /// </summary>
        [Route("api/account/editprofile")]
        [HttpPost]
        public async Task<IHttpActionResult> EditProfile(UserProfile user)
        {
            try
            {
                if (!(user.Phone is null))
                {
                    // The input-mask placeholder "___-____" counts as no number and is reported as
                    // a required-field error.
                    if (user.Phone.Number == "___-____")
                    {
                        user.Phone.Number = null;
                        ModelState.AddModelError("Phone.Number", "Number Field is required");
                    }
                }
                // A non-empty id must be the profile that the caller's token resolves to.
                if (user.id != Guid.Empty && Common.GetUserProfileByToken(AccessToken)?.id != user.id)
                {
                    ModelState.AddModelError("id", "Account not found.");
                }
                // An address id with no row gives a null UserId, which differs from the user id,
                // so a missing row and someone else's row are both rejected the same way.
                if (user.Address != null && user.Address.id != 0 && Uow.Instance.RepoOf<Address>().GetById(user.Address.id)?.UserId != user.id)
                {
                    ModelState.AddModelError("Address.id", "Address Not Found");
                }
                if (user.Phone != null && user.Phone.id != 0 && Uow.Instance.RepoOf<Phone>().GetById(user.Phone.id)?.UserId != user.id)
                {
                    ModelState.AddModelError("Phone.id", "Phone Not Found");
                }
                var identityUser = await UserManager.Instance.FindByIdAsync(user.id);
                // A changed email must not already be another account's UserName, because the
                // email becomes the login name at the identity update further down.
                if (identityUser != null && !identityUser.UserName.Equals(user.Email))
                {
                    var exist = await UserManager.Instance.FindByNameAsync(user.Email);
                    if (exist != null)
                    {
                        ModelState.AddModelError("Email", "Account already exists for this email.");
                    }

                }

                if (ModelState.IsValid)
                {
                    if (!(user.Address is null))
                    {
                        user.Address.LastUpdatedOn = DateTime.Now;
                    }
                    if (!(user.Phone is null))
                    {
                        user.Phone.LastUpdatedOn = DateTime.Now;
                        // PhoneDefault is set here and again after saving, so that a newly added
                        // phone's id, read after Add, is the one stored.
                        user.PhoneDefault = user.Phone.id;
                    }
                    if (user.id != Guid.Empty)
                    {
                        if (!(user.Phone is null))
                        {
                            if (user.Phone.UserId == null || user.Phone.UserId != user.id)
                                user.Phone.UserId = user.id;
                            if (user.Phone.id != 0)
                            {
                                Uow.Instance.RepoOf<Phone>().Update(user.Phone, false);
                            }
                            else
                            {
                                Uow.Instance.RepoOf<Phone>().Add(user.Phone, true);
                            }
                            user.PhoneDefault = user.Phone.id;
                        }
                        // With no address posted, a delivery cart's destination becomes the
                        // profile address.
                        if(user.Address == null && theCart.OrderTypeId == (int)OrderTypes.Delivery && theCart.ToAddress != null)
                        {
                            user.Address = theCart.ToAddress;
                        }
                        if (!(user.Address is null))
                        {

                            if (user.Address.UserId == null || user.Address.UserId != user.id)
                                user.Address.UserId = user.id;
                            if (user.Address.id != 0)
                            {
                                Uow.Instance.RepoOf<Address>().Update(user.Address, false);
                            }
                            else
                            {
                                
                                Uow.Instance.RepoOf<Address>().Add(user.Address, true);
                            }

                            // As with the phone, the default is taken after Add or Update so that
                            // a new address's id is used.
                            user.AddressDefault = user.Address.id;
                        }
                       
                        // The identity UserName is kept equal to the profile email, which the
                        // login and registration lookups rely on.
                        identityUser.UserName = user.Email;
                        await UserManager.Instance.UpdateAsync(identityUser);
                        Uow.Instance.RepoOf<UserProfile>().Update(user, true);
                        // The current user's order type is copied onto the returned object after
                        // the update, so it shows in the response but is not part of that save.
                        if (CurrentUser.id == user.id)
                        {
                            user.OrderTypeId = CurrentUser.OrderTypeId;
                        }
                    }
                    else
                    {
                        // The account is looked up first by profile email and then by identity
                        // UserName. When either finds one, nothing is saved and the posted object
                        // is returned as it came.
                        var exist = Uow.Instance.RepoOf<UserProfile>().Get(u => u.Email == user.Email).FirstOrDefault();
                        if (exist == null)
                        {
                            var identityuser = UserManager.Instance.FindByName(user.Email);
                            if (identityuser != null)
                            {
                                exist = Uow.Instance.RepoOf<UserProfile>().GetById(Guid.Parse(identityuser.Id));
                            }
                        }
                        if (exist == null)
                        {
                            // A null password creates the account without a password hash, and the
                            // confirmation mail is still sent.
                            var newUser = await CreateAccountAsync(user.Email, null, user.FirstName, user.LastName);
                            if (!(newUser is null))
                            {
                                if (theCart.OrderTypeId == (int)OrderTypes.Delivery && theCart.ToAddress != null)
                                {
                                    // A delivery cart's address is copied first, and a posted
                                    // address then replaces it.
                                    newUser.Address = AddressMapper(theCart.ToAddress, newUser);
                                }
                                if (user.Address != null)
                                {
                                    newUser.Address = user.Address;
                                }
                                if (user.Phone != null)
                                {
                                    newUser.Phone = user.Phone;
                                    newUser.Phone.UserId = newUser.id;
                                }
                                Uow.Instance.RepoOf<UserProfile>().Update(newUser, true);
                            }
                            // user is replaced with the new profile, so a failed creation (null)
                            // yields the "could not be created" message.
                            user = newUser;
                        }
                    }

                    return Ok(user == null ? Response.OnNotFound("Account could not be created.") : Response.OnSuccess(user));
                }
                else
                {
                    // If we got this far, something failed, redisplay form
                    var msg = string.Join("; ",
                        ModelState.Values.SelectMany(x => x.Errors).Select(x => x.ErrorMessage));
                    return Ok(Response.OnNotFound(msg));
                }
                

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }


        }

        /// <summary>
        /// Builds a new Address from the cart address, owned by newUser, with a fresh
        /// AddressGeoData holding copies of the coordinates and address id. Type, Zip and id are
        /// read from theCart.ToAddress rather than the parameter, which is the same object in
        /// EditProfile's only call. It reads cartAddress.Location members, so the cart address must
        /// have a location.
        /// </summary>
        private Address AddressMapper(Address cartAddress,UserProfile newUser)
        {
            Address a = new Address();

            a.City = cartAddress.City;
            a.Country = cartAddress.Country;
            a.DriverInst = cartAddress.DriverInst;
            a.IsDefaultAddress = cartAddress.IsDefaultAddress;
            a.LastUpdatedOn = cartAddress.LastUpdatedOn;
            a.Location = new AddressGeoData();
            a.Location.AddressId = cartAddress.Location.AddressId;
            a.Location.Lng = cartAddress.Location.Lng;
            a.Location.Lat = cartAddress.Location.Lat; 
            a.Nickname = cartAddress.Nickname;
            a.NotActive = cartAddress.NotActive;
            a.PrivateInst = cartAddress.PrivateInst;
            a.RoomNumber = cartAddress.RoomNumber;
            a.Sector = cartAddress.Sector;
            a.State = cartAddress.State;
            a.StoreId = cartAddress.StoreId;
            a.Street = cartAddress.Street;
            a.Street2 = cartAddress.Street2;
            a.SuiteApt = cartAddress.SuiteApt;
            a.Type = theCart.ToAddress.Type;
            a.UserId = newUser.id;
            a.Zip = theCart.ToAddress.Zip;
            a.id = theCart.ToAddress.id;

            return a;
        }
        #endregion
        #region Reset Password
        //
        // GET: /Account/ResetPassword
        [Route("api/account/ResetPassword")]
        [HttpGet]
        public async Task<IHttpActionResult> ResetPassword(string token, string userid, string Email)
        {
            var UDB = new ApplicationDbContext();
            RegisterViewModel model = new RegisterViewModel();
            model.Email = Email;

            if (model.Email != null)
            {
                var user = await UserManager.Instance.FindByNameAsync(model.Email);
                if (user == null)
                {
                    // The fallback covers accounts whose profile email does not match the identity
                    // UserName.
                    var u = Uow.Instance.RepoOf<UserProfile>().Get(profile => profile.Email == model.Email).FirstOrDefault();
                    if (u != null)
                    {
                        user = await UserManager.Instance.FindByIdAsync(u.id);
                    }
                }
                if (user != null)
                {
                    token = ShortGuid.NewGuid();
                    // Generate user reset token
                    user.PasswordResetToken = token;
                    user.PasswordResetTokenExpirationDate = DateTime.UtcNow.AddHours(24);
                    // The token is saved before the mail is sent, so if sending fails the stored
                    // token stays valid but the user never receives it.
                    await UserManager.Instance.UpdateAsync(user);
                    try
                    {
                        await new UserMailer()
                               .AccountEmail(EmailTemplate.PasswordReset, user.UserName, model.Email, token, user.Id)
                               .SendAsync();
                    }
                    catch (Exception ex)
                    {
                        return Ok(Response.OnFailure(ex.Message));
                    }
                    var success = ResourceManager.Instance["Resource"]["ResetPasswordEmailSent"];

                    return Ok(Response.OnSuccess(success));
                }
                else
                {
                    // The not-found text includes the requested email address.
                    var mag = "We didn't find an account with " + model.Email + " email address. , please try again.";
                    Response.Error = mag;
                    return Ok(Response.OnNotFound(mag));
                }
            }
            else
            {
                return Ok(Response.OnNotFound("No Email Found"));
            }


        }

        // POST: /Account/PostResetPassword
        [Route("api/account/PostResetPassword")]
        [HttpPost]
        public async Task<IHttpActionResult> PostResetPassword(string token, string Userid, string NewPassword, string ConfirmPassword)
        {
            try
            {
                var UDB = new ApplicationDbContext();
                // A reset needs a token and two equal, non-null passwords; anything else falls
                // through to the generic not-found message.
                if (token != null && NewPassword == ConfirmPassword && NewPassword != null)
                {
                    // Only tokens whose expiry is still in the future match; the query reads from
                    // a separate context, so this user object keeps the old PasswordHash.
                    var user = UDB.Users.SingleOrDefault(u => u.PasswordResetToken == token && u.PasswordResetTokenExpirationDate > DateTime.UtcNow);

                    if (user != null)
                    {
                        // The old hash is removed first because AddPasswordAsync only adds a
                        // password to a user that has none.
                        await UserManager.Instance.RemovePasswordAsync(user.Id);

                        var result = await UserManager.Instance.AddPasswordAsync(user.Id, NewPassword);
                        if (!result.Succeeded)
                        {
                            // The old password is put back, so a refused new one leaves the account as it was.
                            var oldUser = UserManager.Instance.FindById(user.Id);
                            // user was loaded before the removal, so its PasswordHash is still the
                            // previous hash.
                            oldUser.PasswordHash = user.PasswordHash;
                            await UserManager.Instance.UpdateAsync(oldUser);
                            return Ok(Response.OnNotFound(string.Join("; ", result.Errors)));
                        }
                        // After success the token is cleared and expired so it cannot be used
                        // again, and the lockout flag and failed-attempt count are reset.
                        var users = UserManager.Instance.FindById(user.Id);
                        users.PasswordResetTokenExpirationDate = DateTime.UtcNow;
                        users.PasswordResetToken = null;
                        users.IsLockedOut = false;
                        users.FailedPasswordAttemptCount = 0;
                        await UserManager.Instance.UpdateAsync(users);
                        string success = "Your Password Changed Please login with your new Password";

                        return Ok(Response.OnSuccess(success));
                    }
                    else
                    {
                        var err = "Valid account for this email is not found, Please try Again..";
                        Response.Error = err;
                        return Ok(Response.OnNotFound(err));
                    }
                }
                return Ok(Response.OnNotFound("Some thing Please try Again"));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }


        }
        #endregion
        #region Get Franchise
        /// <summary>
        /// Returns the Franchise resolved by the base controller for this request.
        /// </summary>
        [Route("api/account/GetFranchise")]
        [HttpGet]
        public IHttpActionResult GetFranchise()
        {
            try
            {
                return Ok(Response.OnSuccess(Franchise));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
        #endregion
        /// <summary>
        /// The answer depends only on whether Common.GetUserIdByToken resolves a user from the
        /// token: 200 with no body if it does, 400 if it does not.
        /// </summary>
        [Route("api/account/CheckToken")]
        [HttpGet]

        public IHttpActionResult CheckToken()
        {

            var isValid = TokenManager.ValidateToken(AccessToken);
            var isValid1 = Common.IsValidToken(AccessToken);
            var isValidUserId = Common.GetUserIdByToken(AccessToken);
            if (isValidUserId != null)
            {
                return this.Ok();
            }
            else
            {
                return this.BadRequest();
            }
        }


        #region DaltariaAuthenication
        /// <summary>
        /// Password login that also needs the user to hold at least one role. It issues a token and
        /// profile like usertoken, but does not set the order type or migrate the cart.
        /// </summary>
        [Route("api/account/DaltaRiaAuthenication")]
        [HttpPost]
        public async Task<IHttpActionResult> DaltaRiaAuthenication(LoginViewModel model)
        {
            try
            {
                if (ModelState.IsValid)
                {
                    // The email is first tried as the UserName; failing that, the profile with
                    // this email gives the identity id, and the password is checked against that
                    // user's actual UserName.
                    var user = await UserManager.Instance.FindAsync(model.Email, model.Password);
                    if (user == null)
                    {
                        var u = Uow.Instance.RepoOf<UserProfile>().Get(profile => profile.Email == model.Email).FirstOrDefault();
                        if (u != null)
                        {
                            user = await UserManager.Instance.FindByIdAsync(u.id.ToString());
                            if (user != null)
                            {
                                user = await UserManager.Instance.FindAsync(user.UserName, model.Password);
                            }
                        }
                    }
                    if (user != null)
                    {
                        var r = await UserManager.Instance.GetRolesAsync(user.Id);
                        // A user with valid credentials but no roles falls through to the same
                        // failure path as a wrong password, including the failed-attempt
                        // increment.
                        if (r != null && r.Count > 0)
                        {
                            var userProfile = Uow.Instance.RepoOf<UserProfile>().GetById(user.Id);

                            var token = TokenManager.GenerateToken(user.UserName, user.Id);

                            var isValidToken = TokenManager.ValidateToken(token);

                            var claimValueByType = TokenManager.ClaimValueByType(token, "http://schemas.microsoft.com/ws/2008/06/identity/claims/serialnumber");

                            //return token and id to be used in client side for ValidateUserByToken ...
                            object set = new
                            {
                                Accesstoken = token,
                                UserProfile = new UserProfileViewModel(userProfile)
                            };


                            return Ok(Response.OnSuccess(set));

                        }


                    }
                    // The failed-attempt counter is raised only when an identity user's UserName
                    // equals the posted email, so accounts found through the profile fallback are
                    // not counted.
                    user = await UserManager.Instance.FindByNameAsync(model.Email);
                    if (user != null)
                    {
                        user.FailedPasswordAttemptCount++;
                        await UserManager.Instance.UpdateAsync(user);
                    }

                    // The error is added to model state so that the shared join below reports it
                    // with any validation errors.
                    ModelState.AddModelError("", "The account email or password provided is incorrect.");
                }
                // If we got this far, something failed, redisplay form
                var msg = string.Join("; ",
                        ModelState.Values.SelectMany(x => x.Errors).Select(x => x.ErrorMessage));
                return Ok(Response.OnNotFound(msg));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }
        #endregion
        #region Get Users
        /// <summary>
        /// Returns the stored profile of CurrentUser; a missing row gives OnFailure rather than a
        /// not-found result.
        /// </summary>
        [Route("api/account/GetUserProfile")]
        [HttpGet]
        public IHttpActionResult GetUserProfile()
        {
            try
            {
                var user = Uow.Instance.RepoOf<UserProfile>().GetById(CurrentUser.id);
                if (user == null)
                {
                    return Ok(Response.OnFailure("Oh Hoo UserProfile Not Found"));
                }
                return Ok(Response.OnSuccess(user));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
        #endregion

     
    }
}
