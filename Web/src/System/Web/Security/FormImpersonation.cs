namespace System.Web.Security
{
    /// <summary>
    /// Lets a signed-in Forms user take on another user's identity, and later switch back, by
    /// storing the original user in the auth ticket's UserData.
    /// </summary>
    public static class FormImpersonation
    {
        public static void ImpersonateUser(string userName)
        {
            ImpersonateUser(userName, null, null);
        }

        public static void ImpersonateUser(string userName, string returnController, string returnAction)
        {
            // Get current context and make sure that there is a user logged in and that
            // the user is authenticated
            HttpContext context = HttpContext.Current;
            // Throws unless a Forms-authenticated user is present. The current name must be
            // captured before the cookie is replaced.
            VerifyContextAndUserAuthentication(context);

            // Serialize the data necessary to revert the impersonation back to the current
            // user
            string data = Serialize(
                context.User.Identity.Name,
                returnController,
                returnAction
                );

            // Get the authentication cookie for the specified user
            HttpCookie cookie = FormsAuthentication.GetAuthCookie(userName, false);

            // Grab the ticket stored in the cookie. Note that the ticket is currently
            // encrypted and we need to modify the ticket to add the data we need for 
            // the impersonation as well as encrypt it
            FormsAuthenticationTicket ticket = FormsAuthentication.Decrypt(cookie.Value);
            // The ticket is rebuilt because FormsAuthenticationTicket is immutable. Only UserData
            // changes; the name, dates and path are those issued for the target user.
            ticket = new FormsAuthenticationTicket(
                ticket.Version,
                ticket.Name,
                ticket.IssueDate,
                ticket.Expiration,
                ticket.IsPersistent,
                data,
                ticket.CookiePath);

            // Update the cookie with the encrypted ticket
            cookie.Value = FormsAuthentication.Encrypt(ticket);

            // Add the cookie
            context.Response.Cookies.Add(cookie);
        }

        /// <summary>
        /// Restores the original user's cookie. Returns "controller/action" when both were stored,
        /// otherwise null.
        /// </summary>
        public static string RevertImpersonation()
        {
            // Get current context and make sure that there is a user logged in and that
            // the user is authenticated
            HttpContext context = HttpContext.Current;
            VerifyContextAndUserAuthentication(context);

            // Get the strongly-typed FormsIdentity object from the context
            FormsIdentity formsIdentity = (FormsIdentity)context.User.Identity;

            // Deserialize the text stored in the ticket to a userName, returnController and returnAction
            // The method also handles various unexpected values such as ticket values that
            // are empty or do not contain the expected number of items
            string userName;
            string returnController;
            string returnAction;
            // Throws when the current ticket is not an impersonation ticket, so this must be
            // called only while impersonating.
            if (string.IsNullOrWhiteSpace(formsIdentity.Ticket.UserData)
                || !Deserialize(formsIdentity.Ticket.UserData, out userName, out returnController, out returnAction))
            {
                throw new Exception("The ticket did not contain the expected user data. Unable to revert impersonation.");
            }

            // Set the authentication cookie for the original user
            FormsAuthentication.SetAuthCookie(userName, false);

            // if return was configured then return it
            if (!string.IsNullOrWhiteSpace(returnController)
                && !string.IsNullOrWhiteSpace(returnAction))
            {
                return string.Format("{0}/{1}", returnController, returnAction);
            }
            return null;
        }

        public static string OriginalUserName
        {
            get
            {
                HttpContext context = HttpContext.Current;
                VerifyContextNotNull(context);
                if (!IsUserAuthenticatedAndAuthenticationTypeSupported(context.User))
                {
                    return string.Empty;
                }

                FormsIdentity formsIdentity = (FormsIdentity)context.User.Identity;
                string _userName;
                string _returnController;
                string _returnAction;
                // An empty string means either "not signed in with Forms" or "not impersonating".
                if (string.IsNullOrEmpty(formsIdentity.Ticket.UserData)
                    || !Deserialize(formsIdentity.Ticket.UserData, out _userName, out _returnController, out _returnAction))
                {
                    return string.Empty;
                }
                return _userName;
            }
        }

        public static bool IsImpersonating
        {
            get
            {
                HttpContext context = HttpContext.Current;
                VerifyContextNotNull(context);
                if (!IsUserAuthenticatedAndAuthenticationTypeSupported(context.User))
                {
                    return false;
                }

                FormsIdentity formsIdentity = (FormsIdentity)context.User.Identity;
                string _userName;
                string _returnController;
                string _returnAction;
                // Any UserData that splits into 1 or 3 parts counts as impersonation, so other
                // writers of UserData must not use that shape.
                if (string.IsNullOrEmpty(formsIdentity.Ticket.UserData)
                    || !Deserialize(formsIdentity.Ticket.UserData, out _userName, out _returnController, out _returnAction))
                {
                    return false;
                }
                return true;
            }
        }


        /////////////////////
        // Private Helpers //
        /////////////////////

        private static string Serialize(string userName, string returnController, string returnAction)
        {
            // Example: ("admin", null, null) gives "admin%%". Empty parts are dropped when
            // splitting, so this reads back as the user name alone. A '%' inside any value would
            // corrupt the split.
            return string.Format("{0}%{1}%{2}", userName, returnController, returnAction);
        }

        private static bool Deserialize(string data, out string userName, out string returnController, out string returnAction)
        {
            userName = null;
            returnController = null;
            returnAction = null;
            // RemoveEmptyEntries is what makes a missing controller or action collapse to one
            // item. A two-item result (only one of them set) is rejected.
            string[] items = data.Split(new char[] { '%' }, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length == 1)
            {
                userName = items[0];
                return true;
            }
            else if (items.Length == 3)
            {
                userName = items[0];
                returnController = items[1];
                returnAction = items[2];
                return true;
            }
            return false;
        }
        // verifies that HttpContext is not null and that the user is authenticated and that
        // the authenticationType is Forms
        private static void VerifyContextAndUserAuthentication(HttpContext context)
        {
            VerifyContextNotNull(context);
            if (!IsUserAuthenticatedAndAuthenticationTypeSupported(context.User))
            {
                throw new Exception("No user is currently authenticated or the authentication type is not supported.");
            }
        }

        private static void VerifyContextNotNull(HttpContext context)
        {
            if (context == null)
            {
                throw new Exception("No HttpContext available. Unable to complete the operation.");
            }
        }

        // checks to make sure the the user is not null and the user's idenity is not null and the
        // authentication type is forms
        private static bool IsUserAuthenticatedAndAuthenticationTypeSupported(System.Security.Principal.IPrincipal user)
        {
            // AuthenticationType must be exactly "Forms", which is also what makes the
            // FormsIdentity casts elsewhere valid.
            return user != null && user.Identity != null && IsAuthenticationTypeSupported(user.Identity.AuthenticationType) && user.Identity.IsAuthenticated;
        }
        private static bool IsAuthenticationTypeSupported(string authenticationType)
        {
            return authenticationType == "Forms";
        }
    }
}
