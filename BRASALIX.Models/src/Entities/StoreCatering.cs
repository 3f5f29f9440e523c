/*
 * Entity carrying only an int key and no other columns.
 */
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    public class StoreCatering
    {
        [Key]
        public int id { get; set; }
    }
}
