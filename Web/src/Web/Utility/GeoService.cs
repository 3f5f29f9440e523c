using System;

namespace Web.Utility
{
    public static class GeoService
    {
        public static GeoLocation? ResolveAddress(string query, bool forDelivery = false)
        {
            // ",,," is the query the multi-part overload builds when every address part is blank;
            // such a query is not sent to any service.
            if (query.Trim() == ",,,") return null;

            // ArcGIS is tried first and Bing only when it finds nothing. Google and Navteq are not
            // part of this chain.
            var result = ArcGisGeoService.Instance.ResolveAddress(query, forDelivery);
            if (!result.HasValue) result = BingGeoService.Instance.ResolveAddress(query, forDelivery);
            return result;
        }
        public static GeoLocation? ResolveAddress(string address, string city, string state, string postcode, string country, bool forDelivery = false)
        { return ResolveAddress(address + "," + city + "," + state + "," + postcode + " " + country,forDelivery); }
    }
}
