namespace Web.Utility
{
    /// <summary>
    /// Holds a latitude/longitude pair. Parse and ToString use "lat,lng" order.
    /// </summary>
    public struct GeoLocation
    {
        public double Lng;
        public double Lat;
        public GeoLocation(double lat, double lng)
        {
            this.Lat = lat;
            this.Lng = lng;
        }
        public static GeoLocation Parse(string latlng)
        {
            // Null or empty input gives (0,0) rather than null. Numbers are read with a dot
            // decimal whatever the culture; malformed numbers throw.
            if (string.IsNullOrEmpty(latlng)) return new GeoLocation(0, 0);
            var delimited = latlng.Split(',');
            return new GeoLocation { Lat = double.Parse(delimited[0], System.Globalization.CultureInfo.InvariantCulture), Lng = double.Parse(delimited[1], System.Globalization.CultureInfo.InvariantCulture) };
        }
        public override string ToString()
        {
            return Lat.ToString() + "," + Lng.ToString();
        }
    }
}
