/*
 * Maps a row that holds only its integer key, id.
 */
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    public class UserInStore
    {
        [Key]
        public int id { get; set; }
    }
}
