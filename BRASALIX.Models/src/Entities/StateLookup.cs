using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A state of the address forms.
    /// </summary>
    public class StateLookup
    {
        [Key]
        public int Id { get; set; }
    }
}
