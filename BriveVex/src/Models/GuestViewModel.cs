/*
 * Holds a guest customer's contact details, with the same name, email and phone validation as the
 * employment form. It also carries ids that link the guest to a user, an address and an order
 * type.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BriveVex.Models
{
    public class GuestViewModel
    {
        [Required]
        [Display(Name = "First Name")]
        public String FirstName { get; set; }
        [Required]
        [Display(Name = "Last Name")]
        public String LastName { get; set; }
        [EmailAddress]
        [Required(ErrorMessage = "Email address required")]
        [DataType(DataType.EmailAddress)]
        [Display(Name = "Email address")]
        public string Email { get; set; }
        /// <summary>
        /// Exactly ten characters are allowed, all digits, and the first digit cannot be zero.
        /// </summary>
        [Required]
        [DataType(DataType.PhoneNumber)]
        [MinLength(10, ErrorMessage = "Must be equal to 10 characters")]
        [MaxLength(10, ErrorMessage = "Must be equal to 10 characters")]
        [Display(Name = "Phone number")]
        [RegularExpression("^[1-9][0-9]\\d*$", ErrorMessage = "Invalid Number format")]
        public string PhoneNumber { get; set; }
        public Guid UserId { get; set; }
        public int AddressId { get; set; }
        public int OrderTypeId { get; set; }
        public bool PromotionOptIn { get; set; }
        /// <summary>
        /// Nullable, so "not set" (null) is kept apart from an explicit false.
        /// </summary>
        public Nullable<bool> UserCreated { get; set; }
    }
}
