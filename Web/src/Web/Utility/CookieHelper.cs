/*
 * Thin wrappers over the cookies of HttpContext.Current, so every call needs an active request.
 * The setters put a cookie on the response, optionally expiring it a given span from now. The
 * getters read the request cookies and return null for a name that is absent. ClearCookie sends a
 * cookie that has already expired.
 */
using System;
using System.Collections.Specialized;
using System.Web;

namespace Web.Utility
{
    public static class CookieHelper
    {
        public static void SetCookie(String key, NameValueCollection values, TimeSpan? expires = null)
        {
            HttpCookie cookie = new HttpCookie(key);
            cookie.Values.Add(values);
            // With no span the cookie gets no expiry, so it lasts only for the browser session.
            if (expires.HasValue)
            cookie.Expires = DateTime.Now.Add(expires.Value);
            HttpContext.Current.Response.SetCookie(cookie);
        }
        public static NameValueCollection GetCookieValues(String key)
        {
            HttpCookie cookie = HttpContext.Current.Request.Cookies[key];
            if (cookie != null)
                return cookie.Values;
            return null;
        }
        public static void SetCookie(String key, String value, TimeSpan? expires = null)
        {
            HttpCookie cookie = new HttpCookie(key, value);
            if (expires.HasValue)
            cookie.Expires = DateTime.Now.Add(expires.Value);
            HttpContext.Current.Response.SetCookie(cookie);
        }
        public static String GetCookieValue(String key)
        {
            HttpCookie cookie = HttpContext.Current.Request.Cookies[key];
            if (cookie != null)
                return cookie.Value;
            return null;
        }
        public static void ClearCookie(String key)
        {
            // An expiry one day in the past tells the browser to delete the cookie of that name;
            // the value sent is empty.
            HttpCookie cookie = new HttpCookie(key) 
            {
                Expires = DateTime.Now.AddDays(-1)
            };
            HttpContext.Current.Response.Cookies.Set(cookie);
        }

    }
}
