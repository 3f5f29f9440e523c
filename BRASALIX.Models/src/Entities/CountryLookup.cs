using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A country of the address forms.
    /// </summary>
    public class CountryLookup
    {
        [Key]
        public int Id { get; set; }
    }
}
