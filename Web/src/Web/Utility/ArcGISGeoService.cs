/*
 * Geocodes an address through an ArcGIS JSON service. ArcGisResponse and its nested classes mirror
 * the reply that FromJson fills, though only candidates, score and location are read. The service
 * is a single shared instance whose URL template comes from app settings, with the token appended.
 * ResolveAddress fetches the reply through GetGeoCode, accepts only a candidate with a perfect
 * score, and returns null on no match or on any error after writing to the trace.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Web.Utility
{
    public class ArcGisResponse
    {
        public Spatialreference spatialReference { get; set; }
        public Candidate[] candidates { get; set; }
    }

    public class Spatialreference
    {
        public int wkid { get; set; }
        public int latestWkid { get; set; }
    }

    public class Candidate
    {
        public string address { get; set; }
        public Location location { get; set; }
        public float score { get; set; }
        public Attributes attributes { get; set; }
        public Extent extent { get; set; }
    }

    public class Location
    {
        public float x { get; set; }
        public float y { get; set; }
    }

    public class Attributes
    {
    }

    public class Extent
    {
        public float xmin { get; set; }
        public float ymin { get; set; }
        public float xmax { get; set; }
        public float ymax { get; set; }
    }

    public class ArcGisGeoService : GeoServiceBase
    {
        private static GeoServiceBase instance = new ArcGisGeoService();

        private ArcGisGeoService()
        {
            GeoServiceUrl = ConfigurationManager.AppSettings["ArcGisGeoServiceUrl"];
            // The configured URL must already carry a query string, because the token is appended
            // after an ampersand. It must also hold the {0} slot that GetGeoCode formats the
            // encoded query into.
            GeoServiceUrl = GeoServiceUrl + "&token=" + ConfigurationManager.AppSettings["ArcGisMapApiKey"];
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
                var serviceResponse = response.FromJson<ArcGisResponse>();

                if (serviceResponse != null && serviceResponse.candidates.Any())
                {
                    // Only a score of exactly 100 counts. A lone candidate scored 99 is ignored,
                    // and the method falls through to the trace error and null.
                    var bestMatch = serviceResponse.candidates.Where(s => s.score == 100).FirstOrDefault();
                    // y goes first because GeoLocation.Parse reads latitude before longitude. The
                    // invariant culture keeps the decimal separator a dot.
                    if (bestMatch != null) return GeoLocation.Parse(bestMatch.location.y.ToString(CultureInfo.InvariantCulture) + "," + bestMatch.location.x.ToString(CultureInfo.InvariantCulture));
                }
                Trace.TraceError("No Location Found from Arcgis GeoService for Address " + query);
                return null;
            }
            catch (Exception ex)
            {
                // Network, URL and JSON failures all end here. The raw response is logged (it is
                // empty if the request itself failed), and null lets GeoService try the next
                // service.
                Trace.TraceError(ex.Message + Environment.NewLine
                                 + "No Location Found from Arcgis for Address:" + query + Environment.NewLine
                                 + "Response:" + response + Environment.NewLine + ex.StackTrace);
            }
            return null;
        }
    }
}
