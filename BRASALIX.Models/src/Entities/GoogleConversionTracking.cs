using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// The Google conversion-tracking setup a store refers to.
    /// </summary>
    public class GoogleConversionTracking
    {
        [Key]
        public int id { get; set; }
    }
}
