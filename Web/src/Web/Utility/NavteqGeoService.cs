/*
 * Geocodes an address from a Navteq XML reply, through a single shared instance whose URL template
 * comes from app settings. ResolveAddress reads the DisplayPosition of the first Result. When
 * forDelivery is set, it requires that Result's MatchType to be pointaddress or interpolated, in
 * any case. Exceptions are written to the trace and give null. A refused match type also gives
 * null, but writes nothing to the trace.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Web.Utility
{
    public class NavteqGeoService : GeoServiceBase
    {
        private static GeoServiceBase instance = new NavteqGeoService();

        private NavteqGeoService()
        {
            GeoServiceUrl = ConfigurationManager.AppSettings["NavteqGeoServiceUrl"];
        }

        public static GeoServiceBase Instance
        {
            get
            {
                return instance;
            }
        }

        public override GeoLocation? ResolveAddress(string query, bool forDelivery = false)
        {
            string response;
            try
            {
                response = GetGeoCode(query);
                var doc = XDocument.Parse(response);
                // If any element along this path is missing, an exception follows here or at the
                // parse below, and the method ends in the catch.
                var location = doc.Descendants("Result").First().Element("Location").Element("DisplayPosition");
                if (forDelivery)
                {
                    var pointVal = doc.Descendants("Result").First().Element("MatchType");
                    if (pointVal.Value.ToLower() != "pointaddress" && pointVal.Value.ToLower() != "interpolated")
                    {
                        return null;
                    }
                }
                // Latitude comes first to match the order GeoLocation.Parse expects.
                return GeoLocation.Parse(location.Element("Latitude").Value + "," + location.Element("Longitude").Value);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message + Environment.NewLine + ex.StackTrace);
            }
            return null;
        }
    }
}
