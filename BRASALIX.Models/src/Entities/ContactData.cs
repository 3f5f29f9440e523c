/*
 * Entity whose only mapped member is its integer key.
 */
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    public class ContactData
    {
        [Key]
        public int id { get; set; }
    }
}
