using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models.EntityModel
{
    /// <summary>
    /// A control that form screens are built from.
    /// </summary>
    public class FormControls
    {
        [Key]
        public int Id { get; set; }
    }
}
