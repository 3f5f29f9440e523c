/*
 * Exposes Web.config settings as typed static properties, each read through Get, GetInt or GetBool
 * when accessed. A missing key gives null for strings. A missing or unparsable value gives 0 for
 * numbers and false for flags, so callers cannot tell an absent setting from one set to zero or
 * false.
 */
using System;
using System.Configuration;
using System.Web;

namespace BRASALIX.Models
{
    /// <summary>
    /// Settings read from the appSettings section of Web.config under the same names.
    /// MasterStoreID is set from the request's franchise and kept with that request; outside a
    /// request, or before the request sets it, the last value set is read.
    /// </summary>
    public static class AppSettings
    {
        /// <summary>
        /// Shared by every thread and request, so it holds whichever value was set last anywhere in
        /// the process.
        /// </summary>
        private static Guid masterStoreID;

        public static Guid MasterStoreID
        {
            // Contains is tested before the cast, so a request that never set the key falls back
            // to the static field instead of unboxing a missing entry.
            get { return HttpContext.Current != null && HttpContext.Current.Items.Contains("MasterStoreID") ? (Guid)HttpContext.Current.Items["MasterStoreID"] : masterStoreID; }
            // The static field is written on every set, inside a request too, so code running with
            // no HttpContext still sees the value.
            set { if (HttpContext.Current != null) HttpContext.Current.Items["MasterStoreID"] = value; masterStoreID = value; }
        }

        public static string BrandName { get { return Get("BrandName"); } }
        public static string GCStoreNumber { get { return Get("GCStoreNumber"); } }
        public static string AllowedStoreOnMap { get { return Get("AllowedStoreOnMap"); } }
        public static int NearbyStoreSearchRadiusInMiles { get { return GetInt("NearbyStoreSearchRadiusInMiles"); } }
        public static bool FindAllStores { get { return GetBool("FindAllStores"); } }
        public static int DefaultEFTimeout { get { return GetInt("DefaultEFTimeout"); } }
        public static int DefaultOrderStatus { get { return GetInt("DefaultOrderStatus"); } }
        public static int OrderLowerMinutes { get { return GetInt("OrderLowerMinutes"); } }
        public static int OrderUpperMinutes { get { return GetInt("OrderUpperMinutes"); } }
        public static bool AllowTips { get { return GetBool("AllowTips"); } }
        public static bool TestPreventOrderSend { get { return GetBool("TestPreventOrderSend"); } }
        public static bool PreAuthReversalTest { get { return GetBool("PreAuthReversalTest"); } }
        public static string RedirectToParentURL { get { return Get("RedirectToParentURL"); } }
        public static string DevSupportEmailAddress { get { return Get("DevSupportEmailAddress"); } }
        public static string FromAddress { get { return Get("FromAddress"); } }
        public static int EmailAddressCount { get { return GetInt("EmailAddressCount"); } }
        public static string ImageStoreUrl { get { return Get("ImageStoreUrl"); } }
        /// <summary>
        /// Comma-separated state codes.
        /// </summary>
        public static string[] SpecialTaxRateStates { get { return (Get("SpecialTaxRateStates") ?? "").Split(','); } }

        private static string Get(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        private static int GetInt(string key)
        {
            int value;
            // TryParse leaves value at 0 on failure: "45" gives 45, while "45.5", "" or a missing
            // key give 0.
            return int.TryParse(Get(key), out value) ? value : 0;
        }

        private static bool GetBool(string key)
        {
            bool value;
            // Only text that bool.TryParse reads as true gives true, such as "True" or "true";
            // "1", "yes" and a missing key all give false.
            return bool.TryParse(Get(key), out value) && value;
        }
    }
}
