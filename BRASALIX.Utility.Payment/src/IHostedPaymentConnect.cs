namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// The hosted-page connector PaymentService creates by type name; callers use HostedPaymentConnect itself.
    /// </summary>
    public interface IHostedPaymentConnect
    {
    }

    /// <summary>
    /// Result fields the hosted payment page reports back.
    /// </summary>
    public class HostedPaymentResponse
    {
        public string HostedPaymentStatus { get; set; }
        public string TransactionSetupID { get; set; }
        public string TransactionID { get; set; }
        public string ExpressResponseCode { get; set; }
        public string ExpressResponseMessage { get; set; }
        public string AVSResponseCode { get; set; }
        public string CVVResponseCode { get; set; }
        public string ApprovalNumber { get; set; }
        public string LastFour { get; set; }
        public string ValidationCode { get; set; }
        public string CardLogo { get; set; }
        public string ApprovedAmount { get; set; }
        public string ServicesID { get; set; }
        public string PaymentAccountID { get; set; }
        public string CommercialCard { get; set; }
        public string ResponseCode { get; set; }
        public string TipAmount { get; set; }
    }

    /// <summary>
    /// Stored copy of a hosted page result.
    /// </summary>
    public class TranLog : HostedPaymentResponse
    {
    }

    /// <summary>
    /// The TranInfo and TranLog XML kept for a hosted page result.
    /// </summary>
    public class HostedPaymentTransactionResponse
    {
        public string TranInfo { get; set; }
        public string TranLog { get; set; }
    }
}
