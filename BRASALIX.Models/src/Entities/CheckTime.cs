/*
 * Entity carrying nothing but an integer key.
 */
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    public class CheckTime
    {
        [Key]
        public int id { get; set; }
    }
}
