/*
 * Carries the data of a gift card form: buyer details through GuestInfo, amount, quantity,
 * recipient, personal message, address fields, charges and the card number being recharged. Data
 * annotations drive validation. ShippingAddress and Payments are marked XmlIgnore, so
 * XmlSerializer leaves them out when the model is serialized to XML.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using BRASALIX.Models;

namespace BriveVex.Models
{
    public class GiftViewModel
    {
        public GuestViewModel GuestInfo { get; set; }
        [XmlIgnore]
        public Address ShippingAddress { get; set; }
        [XmlIgnore]
        public List<Payment> Payments { get; set; }
        [Required]
        [Display(Name = "Amount")]
        public decimal Amount { get; set; }
        [Required]
        [Display(Name = "Quantity")]
        public int Quantity { get; set; }
        [Display(Name = "To")]
        public string To { get; set; }
        [Display(Name = "From")]
        public string From { get; set; }
        [Display(Name = "Add a personal message")]
        public string PersonalMessage { get; set; }
        [Required]
        [Display(Name = "Address 1")]
        public string Address1 { get; set; }
        /// <summary>
        /// Address2 is required just like Address1, so validation fails whenever it is left empty.
        /// </summary>
        [Required]
        [Display(Name = "Address 2")]
        public string Address2 { get; set; }
        [Required]
        [Display(Name = "City")]
        public string City { get; set; }
        [Required]
        [Display(Name = "State")]
        public string State { get; set; }
        [Required]
        [Display(Name = "Zip Code")]
        public string ZipCode { get; set; }
        public String Street { get; set; }
        /// <summary>
        /// Street2 and Zip have only length limits (40 and 10 characters) and are not required,
        /// unlike the Address1 to ZipCode fields above.
        /// </summary>
        [MaxLength(40)]
        public string Street2 { get; set; }
        public string SuiteApt { get; set; }
        public string RoomNumber { get; set; }
        [MaxLength(10)]
        public string Zip { get; set; }
        public String Country { get; set; }
        public string PrivateInst { get; set; }
        public string DriverInst { get; set; }
        public String Sector { get; set; }
        public decimal SoldPrice { get; set; }
        public decimal DeliveryCharges { get; set; }
        [Required]
        public decimal CardRechargeAmount { get; set; }
        [Required]
        public string CardNumber { get; set; }
        public List<GiftCardDenomination> GiftCardDenomination { get; set; }
    }
}
