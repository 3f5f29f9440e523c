/*
 * Gives each HTTP request one Identity user manager. Instance stores it in
 * HttpContext.Current.Items, so calls within a request share one manager and its
 * ApplicationDbContext, while a new request gets a new one. The private constructor makes Instance
 * the only way to get a manager. Instance needs an active request, because HttpContext.Current is
 * null without one.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using System;
using System.Threading.Tasks;
using System.Web;

namespace BriveVex.Models
{
    public class UserManager : UserManager<ApplicationUser>
    {
        private UserManager(IUserStore<ApplicationUser> store)
            : base(store)
        {
            // The constructor uses SQLPasswordHasher for passwords and the email token provider
            // for tokens. Non-alphanumeric user names are allowed, so names such as email
            // addresses pass validation.
            this.PasswordHasher = new SQLPasswordHasher();
            this.UserTokenProvider = new EmailTokenProvider<ApplicationUser>();
            this.UserValidator = new UserValidator<ApplicationUser>(this) { AllowOnlyAlphanumericUserNames = false };
        }


        public static UserManager Instance
        {
            get
            {
                UserManager manager = (UserManager)HttpContext.Current.Items["UserManager"];

                if (manager == null)
                {
                    HttpContext.Current.Items["UserManager"] = manager = new UserManager(new UserStore<ApplicationUser>(new ApplicationDbContext()));
                }

                return manager;
            }
        }

        /// <summary>
        /// Identity keys are strings, so the Guid is converted to text and passed to the string
        /// overload.
        /// </summary>
        public virtual async Task<ApplicationUser> FindByIdAsync(Guid id)
        {
            return await this.FindByIdAsync(id.ToString());
        }
    }
}
