/*
 * Entity for one payment on an invoice: amount, tip, optional service fee, the card's last four
 * digits, and the processor's record, token and transaction texts.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRASALIX.Models
{
    /// <summary>
    /// A payment of an order; MediaId is the MediaType (card type) id.
    /// </summary>
    public class CheckMedia
    {
        [Key]
        public int id { get; set; }
        public Guid InvoiceId { get; set; }
        public int MediaId { get; set; }
        public decimal Amount { get; set; }
        public decimal Gratuity { get; set; }
        public decimal? ServiceFee { get; set; }
        public string AcctLastFourDigit { get; set; }
        public string RecordNo { get; set; }
        public string MultiToken { get; set; }
        public string TranInfo { get; set; }
        public string TranLog { get; set; }
        /// <summary>
        /// The MediaType navigation is tied to MediaId here, because Entity Framework's naming
        /// convention would not pair these names.
        /// </summary>
        [ForeignKey("MediaId")]
        public virtual MediaType MediaType { get; set; }
    }
}
