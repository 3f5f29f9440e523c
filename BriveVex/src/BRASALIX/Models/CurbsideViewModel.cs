/*
 * Holds curbside pickup details bound from a form: VehicleType is required only when IsContactless
 * is true, and each of the three text fields allows at most 17 characters.
 */
namespace BRASALIX.Models
{
    public class CurbsideViewModel
    {
        public bool IsContactless { get; set; }
 
        [System.ComponentModel.DataAnnotations.MaxLength(17)]
        [Foolproof.RequiredIf(nameof(IsContactless), true, ErrorMessage = "Tell us what you're driving is required.")]
        public string VehicleType { get; set; }

        [System.ComponentModel.DataAnnotations.MaxLength(17)]
        public string VehicleColor { get; set; }
 
        [System.ComponentModel.DataAnnotations.MaxLength(17)]
        public string  PlaceOrder { get; set; }
    }
}
