using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// Why a store keeps special hours on a date, e.g. a holiday.
    /// </summary>
    public class StoreSpecialHourReason
    {
        [Key]
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
