/*
 * Holds string codes written into Transaction.TranCode to name the operation. Mercury uses
 * PreAuth, VoidSaleByRecordNo, VoidSale, Balance and NoNSFSale. They are static strings rather
 * than an enum, so they are compared and serialised as text.
 */
namespace BRASALIX.Utility.Payment
{
    public class TransCode
    {
        public static string Sale = "Sale";
        public static string NoNSFSale = "NoNSFSale";
        public static string Return = "Return";
        public static string Balance = "Balance";
        public static string VoidSale = "VoidSale";
        public static string VoidSaleByRecordNo = "VoidSaleByRecordNo";
        public static string VoidReturn = "VoidReturn";
        public static string PreAuth = "PreAuth";
        public static string PreAuthCapture = "PreAuthCapture";
        public static string PreAuthCaptureByRecordNo = "PreAuthCaptureByRecordNo";
        public static string VoiceAuth = "VoiceAuth";
        public static string Adjust = "Adjust";
        public static string BatchSummary = "BatchSummary";
        public static string CardLookUp = "CardLookUp";
    }
}
