/*
 * Carries the guest, gift, merchandise, curbside and payment details collected when an order is
 * completed, plus an error message for the view.
 */
using BRASALIX.Models;
using System.Collections.Generic;

namespace BriveVex.Models
{
    public class CompleteOrderViewModel
    {
        public GuestViewModel GuestInfo { get; set; }
        public GiftViewModel GiftViewModel { get; set; }
        public MerchViewModel Merch { get; set; }
        public List<Payment> Payments { get; set; }
        public CurbsideViewModel Curbside { get; set; }
        public string Error { get; set; }
    }
}
