using System.Text.RegularExpressions;

namespace Web.Utility
{
    public static class CommonValidator
    {
        /// <summary>
        /// One address of the form name@domain.tld; spaces around it are allowed.
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            return email != null && Regex.IsMatch(email, @"^\s*[^@\s]+@[^@\s]+\.[^@\s]+\s*$");
        }

        /// <summary>
        /// Drops the "_" + Guid suffix that guest profiles add to the e-mail to keep it unique.
        /// </summary>
        public static string RemoveGuidFromEmail(string email)
        {
            return email == null ? null : Regex.Replace(email, @"_[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}$", "");
        }
    }
}
