using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models.EntityModel
{
    /// <summary>
    /// A driver's last reported position, one row per driver.
    /// </summary>
    public class DriverLocation
    {
        [Key]
        public int Id { get; set; }
        public Guid DriverId { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
    }
}
