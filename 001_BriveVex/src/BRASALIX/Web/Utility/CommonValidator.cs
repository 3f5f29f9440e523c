namespace BRASALIX.Web.Utility
{
    /// <summary>
    /// Inside namespace BRASALIX.*, a qualified Web.Utility.CommonValidator binds here.
    /// </summary>
    public static class CommonValidator
    {
        public static string RemoveGuidFromEmail(string email)
        {
            return global::Web.Utility.CommonValidator.RemoveGuidFromEmail(email);
        }
    }
}
