/*
 * Static helpers for Web API controllers that read details from an HttpRequestMessage and map a
 * token to a user profile. They return the caller's IP, the Brand and Store headers, and a
 * UserInfo object parsed from a JSON query parameter. The token helpers each take the SerialNumber
 * claim from TokenManager, parse it as a GUID and look up the profile through the shared Uow
 * repository. They differ in what they return when nothing is found.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.ServiceModel.Channels;
using System.Web;
using System.Web.Mvc;
using BRASALIX.Models;
using Newtonsoft.Json;

namespace BriveVex.Models
{
    public class Common
    {
        /// <summary>
        /// Tries three sources in turn and returns the first one present: the HttpContextWrapper
        /// stored in the request's property bag, then the WCF remote endpoint property, then the
        /// ambient HttpContext.Current. Returns null when none is present.
        /// </summary>
        public static string GetClientIp(HttpRequestMessage request)
        {
            if (request.Properties.ContainsKey("MS_HttpContext"))
            {
                return ((HttpContextWrapper)request.Properties["MS_HttpContext"]).Request.UserHostAddress;
            }
            if (request.Properties.ContainsKey(RemoteEndpointMessageProperty.Name))
            {
                RemoteEndpointMessageProperty prop = (RemoteEndpointMessageProperty)request.Properties[RemoteEndpointMessageProperty.Name];
                return prop.Address;
            }
            if (HttpContext.Current != null)
            {
                return HttpContext.Current.Request.UserHostAddress;
            }
            return null;
        }

        /// <summary>
        /// Returns the first value of the "Brand" header, or an empty string rather than null when
        /// the header is absent, so callers should test for empty.
        /// </summary>
        public static string GetBrandIdFromRequest(HttpRequestMessage request)
        {
            string result = "";
            var headers = request.Headers;
            if (headers.Contains("Brand"))
            {
                result = headers.GetValues("Brand").First();
                return result;
            }
            return result;
        }

        /// <summary>
        /// Same pattern as the brand lookup, for the "Store" header.
        /// </summary>
        public static string GetStoreIdFromRequest(HttpRequestMessage request)
        {
            string result = "";
            var headers = request.Headers;
            if (headers.Contains("Store"))
            {
                result = headers.GetValues("Store").First();
                return result;
            }
            return result;
        }

        /// <summary>
        /// Reads JSON from the "UserInfo" query parameter, or null when the parameter is missing.
        /// Null values in the JSON leave the matching properties untouched.
        /// </summary>
        public static UserInfo GetUserInfoFromRequest(HttpRequestMessage request)
        {
            UserInfo result = null;
            var queryString = request.GetQueryNameValuePairs();
            // FirstOrDefault on a sequence of key/value pairs yields a default pair whose Value is
            // null, which is how a missing parameter is detected below; if the key repeats, only
            // its first value is used.
            var userInfo = queryString.Where(s => s.Key == "UserInfo").FirstOrDefault();
            JsonSerializerSettings jsonSetting = new JsonSerializerSettings();
            jsonSetting.NullValueHandling = NullValueHandling.Ignore;
            if (userInfo.Value != null)
            {
                result = JsonConvert.DeserializeObject<UserInfo>(userInfo.Value, jsonSetting);
            }
            return result;
        }

        /// <summary>
        /// Returns true when the token's SerialNumber claim names an existing UserProfile. The
        /// claim must parse as a GUID: a missing or malformed claim makes the Guid constructor
        /// throw rather than return false.
        /// </summary>
        public static bool IsValidToken(string token)
        {
            var userId = TokenManager.ClaimValueByType(token, ClaimTypes.SerialNumber);
            var UserId = new Guid(userId);
            var UserProfile = Uow.Instance.RepoOf<UserProfile>().GetById(UserId);
            if (UserProfile != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Passes the id through the repository, so only ids of existing profiles come back;
        /// returns null when no profile matches.
        /// </summary>
        public static string GetUserIdByToken(string token)
        {
            var userId = TokenManager.ClaimValueByType(token, ClaimTypes.SerialNumber);
            var UserId = new Guid(userId);
            var UserProfile = Uow.Instance.RepoOf<UserProfile>().GetById(UserId);
            if (UserProfile != null)
            {
                return UserProfile.id.ToString();
            }
            return null;
        }

        public static UserProfile GetUserProfileByToken(string token)
        {
            var userId = TokenManager.ClaimValueByType(token, ClaimTypes.SerialNumber);
            // Unlike the two helpers above, a token without the claim yields null here instead of
            // an exception.
            if (userId == null)
            {
                return null;
            }
            var UserId = new Guid(userId);
            return Uow.Instance.RepoOf<UserProfile>().GetById(UserId);
        }

        /// <summary>
        /// UserId must be a GUID string; anything else throws from the Guid constructor.
        /// </summary>
        public static UserProfile GetUserProfileById(string UserId)
        {
            var Id = new Guid(UserId);
            return Uow.Instance.RepoOf<UserProfile>().GetById(Id);
        }
    }
}
