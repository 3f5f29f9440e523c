// Stands in for the exceptions of Heartland's SecureSubmit SDK that the payment services catch.
using System;

namespace SecureSubmit.Infrastructure
{
    public enum HpsExceptionCodes
    {
        CardDeclined,
        UnknownIssuerResponse,
        InvalidOriginalTransaction
    }

    public class HpsCreditExceptionDetails
    {
        public string IssuerResponseCode { get; set; }
        public string IssuerResponseText { get; set; }
    }

    /// <summary>
    /// Thrown when the issuer declines; TransactionId is the gateway's id of the declined attempt.
    /// </summary>
    public class HpsCreditException : Exception
    {
        public HpsCreditException(long transactionId, HpsExceptionCodes code, string message, HpsCreditExceptionDetails details)
            : base(message)
        {
            TransactionId = transactionId;
            Code = code;
            Details = details;
        }

        public long TransactionId { get; private set; }
        public HpsExceptionCodes Code { get; private set; }
        public HpsCreditExceptionDetails Details { get; private set; }
    }

    public class HpsInvalidRequestException : Exception
    {
        public HpsInvalidRequestException(HpsExceptionCodes code, string message) : base(message)
        {
            Code = code;
        }

        public HpsExceptionCodes Code { get; private set; }
    }

    public class HpsAuthenticationException : Exception { }

    public class HpsGatewayException : Exception { }
}
