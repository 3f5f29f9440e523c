/*
 * Base for the geocoding services. Each subclass sets GeoServiceUrl to a format string with a {0}
 * slot. GetGeoCode URL-encodes the query into that slot and downloads the response body as text
 * for the subclass to parse.
 */
using System.IO;
using System.Net;
using System.Web;

namespace Web.Utility
{
    public abstract class GeoServiceBase
    {
        protected string GeoServiceUrl;

        public abstract GeoLocation? ResolveAddress(string query, bool forDelivery = false);

        protected string GetGeoCode(string query)
        {
            query = HttpUtility.UrlEncode(query);
            var url = string.Format(GeoServiceUrl, query);
            string result = string.Empty;
            WebClient client = new WebClient();
            // This setting is process-wide and is reapplied before each download.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            using (Stream data = client.OpenRead(url))
            {
                StreamReader reader = new StreamReader(data);
                result = reader.ReadToEnd();
            }
            return result;
        }

        /// <summary>
        /// Joins the parts with commas and puts a space before the country: "1 Main St", "Town",
        /// "ST", "12345", "US" becomes "1 Main St,Town,ST,12345 US".
        /// </summary>
        public GeoLocation? ResolveAddress(string address, string city, string state, string postcode, string country, bool forDelivery = false)
        { return ResolveAddress(address + "," + city + "," + state + "," + postcode + " " + country, forDelivery); }
    }
}
