using System.Configuration;

namespace BRASALIX.Common
{
    public static class Constants
    {
        /// <summary>
        /// Client-server password Mercury hands to the DSI client: appSetting "MercuryActiveXKey", empty when unset.
        /// </summary>
        public static readonly string BRASALIX_PAYMENT_MIDDLEWARE_LIVE_PORTAL_ACTIVEX_KEY = ConfigurationManager.AppSettings["MercuryActiveXKey"] ?? "";
    }
}
