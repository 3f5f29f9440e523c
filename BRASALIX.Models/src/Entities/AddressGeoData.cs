using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// Coordinates of an address, keyed by the address id (one row per address).
    /// </summary>
    public class AddressGeoData
    {
        [Key]
        public int AddressId { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
    }
}
