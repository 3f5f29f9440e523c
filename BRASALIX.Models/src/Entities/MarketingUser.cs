/*
 * Entity that maps nothing but its integer key.
 */
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    public class MarketingUser
    {
        [Key]
        public int id { get; set; }
    }
}
