/*
 * Plain data holder for a user's id, name, email, default order type and store, address and phone
 * default numbers, franchise and a token; it has no logic.
 */
using System;
using System.Web;
using BRASALIX.Models;

namespace BriveVex.Models
{
    public class UserInfo
    {
        public Guid UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int OrderTypeId { get; set; }
        public Guid StoreId { get; set; }
        public int AddressDefault { get; set; }
        public int PhoneDefault { get; set; }
        public Guid Franchise { get; set; }
        public string Token { get; set; }
    }
}
