/*
 * Persists a user's profile. The three nullable default ids are the foreign keys behind the
 * virtual Store, Address and Phone navigations, so a null id leaves its navigation empty.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRASALIX.Models
{
    /// <summary>
    /// The site profile of a user; id is the identity user's id. Address, Phone and Store are the
    /// user's defaults.
    /// </summary>
    public class UserProfile
    {
        [Key]
        public Guid id { get; set; }
        public Guid FranchiseId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public bool? EmailConfirmed { get; set; }
        public bool EmailValidated { get; set; }
        public bool PromotionOptIn { get; set; }
        public bool IsNewStore { get; set; }
        public int OrderTypeId { get; set; }
        public Guid? StoreDefault { get; set; }
        public int? AddressDefault { get; set; }
        public int? PhoneDefault { get; set; }

        [ForeignKey("StoreDefault")]
        public virtual Store Store { get; set; }
        [ForeignKey("AddressDefault")]
        public virtual Address Address { get; set; }
        [ForeignKey("PhoneDefault")]
        public virtual Phone Phone { get; set; }

        /// <summary>
        /// Joining with a space and trimming means a null LastName gives just the first name, and
        /// both names null give an empty string.
        /// </summary>
        [NotMapped]
        public string FullName { get { return (FirstName + " " + LastName).Trim(); } }
    }
}
