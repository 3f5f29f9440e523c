using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRASALIX.Models.EntityModel
{
    /// <summary>
    /// A control placed on a form screen. Callers null the navigations before saving, so the
    /// links are HeaderId and ControlId.
    /// </summary>
    public class FormScreenBody
    {
        [Key]
        public int Id { get; set; }
        public int HeaderId { get; set; }
        public int? ControlId { get; set; }
        public string Text { get; set; }
        [ForeignKey("HeaderId")]
        public virtual FormScreenHeader ScreenHeader { get; set; }
        public virtual FormControls Control { get; set; }
    }
}
