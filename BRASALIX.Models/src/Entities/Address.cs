using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace BRASALIX.Models
{
    /// <summary>
    /// A customer's or a store's address. Location shares this id as its key (AddressGeoData.AddressId).
    /// </summary>
    public class Address : IAddressData
    {
        [Key]
        public int id { get; set; }
        public Guid? UserId { get; set; }
        public Guid? StoreId { get; set; }
        public string Type { get; set; }
        public string Nickname { get; set; }
        public bool NotActive { get; set; }
        public string Street { get; set; }
        public string Street2 { get; set; }
        public string SuiteApt { get; set; }
        public string RoomNumber { get; set; }
        public string Zip { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string PrivateInst { get; set; }
        public string DriverInst { get; set; }
        public string Sector { get; set; }
        public DateTime LastUpdatedOn { get; set; }
        public bool IsDefaultAddress { get; set; }
        public virtual AddressGeoData Location { get; set; }

        /// <summary>"Street, Street2, City, State Zip", empty parts left out.</summary>
        [NotMapped]
        public string FullAddress { get { return Join(Street, Street2, City, State + " " + Zip); } }

        /// <summary>The address sent to the geocoder; it keeps the ZIP code.</summary>
        [NotMapped]
        public string FullAddressMinusStreet2 { get { return Join(Street, City, State + " " + Zip); } }

        [NotMapped]
        public string AddressWithPostalCodeAndCountry { get { return Join(FullAddress, Country); } }

        private static string Join(params string[] parts)
        {
            return string.Join(", ", parts.Select(p => (p ?? "").Trim()).Where(p => p != ""));
        }
    }
}
