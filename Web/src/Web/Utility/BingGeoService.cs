/*
 * Geocodes an address from the Bing Maps REST XML reply, through a single shared instance whose
 * URL template comes from app settings. ResolveAddress fetches with GetGeoCode and takes the first
 * Location element. When forDelivery is set, it rejects a result unless the entity type is
 * Address, the first geocode point was computed by rooftop, parcel or offset interpolation, and
 * the confidence is high. Each rejection, and each exception, is written to the trace and gives
 * null.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;

namespace Web.Utility
{
    public class BingGeoService : GeoServiceBase
    {
        private static GeoServiceBase instance = new BingGeoService();

        private BingGeoService()
        {
            GeoServiceUrl = ConfigurationManager.AppSettings["BingGeoServiceUrl"];
        }

        public static GeoServiceBase Instance
        {
            get
            {
                return instance;
            }
        }

        public override GeoLocation? ResolveAddress(string query,bool forDelivery=false)
        {
            string response = "";
            try
            {
                response = GetGeoCode(query);
                var doc = XDocument.Parse(response);
                // Every element in the reply is in this namespace, so a lookup by bare name would
                // find nothing.
                XNamespace ns = "http://schemas.microsoft.com/search/local/ws/rest/v1";
                // Only the first Location is examined; later matches are never tried, even if the
                // first is refused for delivery.
                var location = doc.Descendants(ns + "Location").FirstOrDefault();
                if (location != null)
                {
                    if (forDelivery)
                    {
                        var entityType = location.Elements(ns + "EntityType").FirstOrDefault();
                        var name = location.Elements(ns + "Name").FirstOrDefault();
                        if (entityType.Value != "Address")
                        {
                            Trace.TraceError("No Address Tag Found from Bing GeoService for Address " + query);
                            return null;
                        }
                        // Only the first GeocodePoint is checked. Its CalculationMethod must be
                        // one of exactly three strings, so any other method, such as plain
                        // Interpolation, is refused.
                        var pointVal = location.Elements(ns + "GeocodePoint").First().Element(ns + "CalculationMethod");
                        if (pointVal.Value != "Rooftop" && pointVal.Value != "Parcel" && pointVal.Value != "InterpolationOffset")
                        {
                            Trace.TraceError("No Rooftop or Interpolation Location Found from Bing GeoService for Address " + query);
                            return null;
                        }
                        // The comparison is case-insensitive, so High passes while Medium or Low
                        // are refused.
                        if (location.Elements(ns + "Confidence").FirstOrDefault().Value.ToLower() != "high")
                        {
                            Trace.TraceError("Line 59. Bing GeoService returned Low Confidence which can be a wrong address: request query: " + query + " return result " + name.Value); 
                            return null;
                        }
                    }
                    // The returned coordinates come from the Point element, not from the
                    // GeocodePoint checked above.
                    var point = location.Elements(ns + "Point").First();
                    // Values are joined with a comma and re-split by GeoLocation.Parse, which reads
                    // them with a dot decimal whatever the culture.
                    return GeoLocation.Parse(point.Element(ns + "Latitude").Value + "," + point.Element(ns + "Longitude").Value);
                }
                else
                {
                    Trace.TraceError("No Location Found from Bing GeoService for Address " + query);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any parse or network failure is logged with the query and the raw response,
                // which is empty if the download failed; the method then returns null.
                Trace.TraceError(ex.Message + Environment.NewLine
                                 + "No Location Found from Bing for Address:" + query + Environment.NewLine
                                 + "Response:" + response + Environment.NewLine + ex.StackTrace);
            }
            return null;
        }
    }
}
