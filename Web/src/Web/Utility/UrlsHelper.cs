using System;
using System.Net;

namespace Web.Utility
{
    public static class UrlsHelper
    {
        /// <summary>
        /// True when a HEAD request for the url gets a success answer within 2 seconds.
        /// </summary>
        public static bool IsUrlExists(string url)
        {
            try
            {
                var request = WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = 2000;
                using (request.GetResponse())
                    return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
