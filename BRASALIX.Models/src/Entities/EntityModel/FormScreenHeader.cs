using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models.EntityModel
{
    /// <summary>
    /// A designed form screen. Callers null Control before saving, so the link is ControlId.
    /// </summary>
    public class FormScreenHeader
    {
        [Key]
        public int Id { get; set; }
        public int? ControlId { get; set; }
        public virtual FormControls Control { get; set; }
    }
}
