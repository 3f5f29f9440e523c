/*
 * Entity with only an integer key, set by its Key attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    public class CheckSource
    {
        [Key]
        public int id { get; set; }
    }
}
