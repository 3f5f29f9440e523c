/*
 * Copies a UserProfile into a shape for views. The constructor takes the name, email, order type
 * and id, plus the related default address, store and phone. AddressDefault is never set here, so
 * it stays null unless a caller assigns it.
 */
using BRASALIX.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace BriveVex.Models
{
    /// <summary>
    /// ViewModel to be used for UserProfile
    /// </summary>
    public class UserProfileViewModel
    {
        public Guid Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        /// <summary>
        /// Only the constructor fills this, because the setter is private.
        /// </summary>
        public int OrderTypeId { get; private set; }
        public int? AddressDefault { get; set; }
        public Address DefaultAddress { get; set; }
        public BRASALIX.Models.Store DefaultStore { get; set; }
        public Phone DefaultPhone { get; set; }

        /// <summary>
        /// Reads user without a null check, so a null user throws a NullReferenceException.
        /// </summary>
        public UserProfileViewModel(UserProfile user)
        {
            FirstName = user.FirstName;
            LastName = user.LastName;
            EmailAddress = user.Email;
            OrderTypeId = user.OrderTypeId;
            DefaultAddress = user.Address;
            DefaultStore = user.Store;
            DefaultPhone = user.Phone;
            Id = user.id;
        }

    }
}
