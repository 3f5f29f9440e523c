/*
 * Geocodes an address from the Google geocoding XML reply, through a single shared instance whose
 * URL comes from app settings with the API key appended. ResolveAddress reads the location of the
 * first geometry element. When forDelivery is set, it also requires that element's location_type
 * to be ROOFTOP or RANGE_INTERPOLATED. Any failure is written to the trace and gives null.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Web.Utility
{
    public class GoogleGeoService : GeoServiceBase
    {
        private static GeoServiceBase instance = new GoogleGeoService();

        private GoogleGeoService()
        {
            GeoServiceUrl = ConfigurationManager.AppSettings["GoogleGeoServiceUrl"];
            GeoServiceUrl = GeoServiceUrl + "&key=" + ConfigurationManager.AppSettings["GoogleMapApiKey"];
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
            string response = "";
            try
            {
                response = GetGeoCode(query);
                var doc = XDocument.Parse(response);
                // First throws when the reply has no geometry element, so a zero-result reply goes
                // to the catch rather than to the else branch.
                var location = doc.Descendants("geometry").First().Element("location");
                if (location != null)
                {
                    if (forDelivery)
                    {
                        var pointVal = doc.Descendants("geometry").First().Element("location_type");
                        // The match is case-sensitive and covers only these two values; any other
                        // type is refused for delivery.
                        if (pointVal.Value != "ROOFTOP" && pointVal.Value != "RANGE_INTERPOLATED")
                        {
                            Trace.TraceError("No Rooftop or Interpolation Location Found from Google GeoService for Address " + query);
                            return null;
                        }
                    }
                    // Latitude comes first to match the order in which GeoLocation.Parse reads its
                    // input.
                    return GeoLocation.Parse(location.Element("lat").Value + "," + location.Element("lng").Value);
                }
                else
                {
                    Trace.TraceError("No Location Found from Google GeoService for Address " + query);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // The query and the raw reply are logged; the reply is empty if the download
                // itself failed.
                Trace.TraceError(ex.Message + Environment.NewLine
                                 + "No Location Found from Google for Address:" + query + Environment.NewLine
                                 + "Response:" + response + Environment.NewLine + ex.StackTrace);
            }
            return null;
        }
    }
}
