/*
 * Holds type names written into Transaction.TranType. GiftPrepaid holds "PrePaid", which Mercury
 * compares against to choose the gift-card test address.
 */
namespace BRASALIX.Utility.Payment
{
    public class TransType
    {
        public static string Credit = "Credit"; 
        public static string Debit = "Debit"; 
        public static string EBT = "EBT";
        public static string FSA = "FSA";
        public static string GiftPrepaid = "PrePaid";
        public static string Loyalty = "Loyalty";
        public static string Admin = "Admin";
        public static string CanadianDebit = "Canadian Debit /EMV";
		public static string CheckAuth = "CheckAuth";
		public static string CardLookup = "CardLookup";
    }
}
