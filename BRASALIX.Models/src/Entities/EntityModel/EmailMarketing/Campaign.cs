/*
 * Email campaign entity holding only its integer key.
 */
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models.EntityModel.EmailMarketing
{
    public class Campaign
    {
        [Key]
        public int Id { get; set; }
    }
}
