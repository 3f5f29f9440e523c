/*
 * Holds one payment entry and its validation rules. Foolproof RequiredIf attributes read computed
 * properties, so which fields are required depends on the payment type and on the IsZip and IsCVV
 * flags. CardNo, PIN and Amount apply to credit and gift cards. Expiry, CCV, Zip and billing
 * address apply only to credit cards. The remaining properties carry status, transaction and token
 * values with no validation.
 */
using Foolproof;
using BRASALIX.Models;
using BRASALIX.Utility.Payment;
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace BriveVex.Models
{
    public class Payment
    {
        public Guid Id { get; set; }
        [Required(ErrorMessage = "Payment Type Required")]
        public PaymentTypes PaymentType { get; set; }
        /// <summary>
        /// IsZip and IsCVV turn on the Zip and billing address requirement and the CCV requirement,
        /// but only for credit cards.
        /// </summary>
        public bool IsZip { get; set; }
        public bool IsCVV { get; set; }
        [RequiredIf(nameof(IsCard), true, ErrorMessage = "Card No Required")]
        public string CardNo { get; set; }
        /// <summary>
        /// Expiry month and year are required for credit cards only, not for gift cards.
        /// </summary>
        [RequiredIf(nameof(PaymentType), PaymentTypes.CreditCard, ErrorMessage = "Year Required")]
        public string CardExpYY { get; set; }
        [RequiredIf(nameof(PaymentType), PaymentTypes.CreditCard, ErrorMessage = "Month Required")]
        public string CardExpMM { get; set; }
        /// <summary>
        /// CCV must be 3 or 4 characters when given, and is required only when IsCCVRequired is
        /// true.
        /// </summary>
        [MinLength(3, ErrorMessage = "Must be atleast 3 characters")]
        [MaxLength(4, ErrorMessage = "Must be under 4 characters")]
        [RequiredIf(nameof(IsCCVRequired), true, ErrorMessage = "CCV Required")]
        public string CCV { get; set; }
        [MaxLength(8, ErrorMessage = "Must be under 8 characters")]
        [RequiredIf(nameof(IsCard), true, ErrorMessage = "pin number required")]
        public string PIN { get; set; }
        [MaxLength(5, ErrorMessage = "Must be under 5 characters")]
        [StringLength(5)]
        [RequiredIf(nameof(IsZipRequired), true, ErrorMessage = "Zip Required")]
        public string Zip { get; set; }
        /// <summary>
        /// Joins month then year with no separator; e.g. "07" and "26" give "0726".
        /// </summary>
        public string CartExpDate
        {
            get
            {
                return this.CardExpMM + this.CardExpYY;
            }
        }

        /// <summary>
        /// True for credit and gift cards; this drives the CardNo, PIN and Amount requirements.
        /// </summary>
        public bool IsCard
        {
            get
            {
                return PaymentType == PaymentTypes.CreditCard || PaymentType == PaymentTypes.GiftCard;
            }
        }
        public bool IsZipRequired
        {
            get
            {
                return IsZip && PaymentType == PaymentTypes.CreditCard;
            }
        }

        public bool IsCCVRequired
        {
            get
            {
                return IsCVV && PaymentType == PaymentTypes.CreditCard;
            }
        }
        public string Error { get; set; }
        public BRASALIX.Utility.Payment.CardTypes CardType { get; set; }
        public int CardTypeFirstDigit { get; set; }
        public string RecordNo { get; set; }
        public string TranInfo { get; set; }
        public string TranLog { get; set; }
        [RequiredIf(nameof(IsCard), true, ErrorMessage = "Amount Required")]
        public decimal Amount { get; set; }
        public decimal Tip { get; set; }
        [RequiredIf(nameof(IsZipRequired), true, ErrorMessage = "Billing Address Required")]
        public string BillingAddress { get; set; }
        public string Status { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal PaymentCardNo { get; set; }
        public string PaymentToken { get; set; }
        public bool IsSaveCard { get; set; }
        public string SelectedCardNo { get; set; }
        public string MultiToken { get; set; }
    }
}
