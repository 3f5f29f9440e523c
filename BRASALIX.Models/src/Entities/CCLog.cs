/*
 * Entity keyed by id that keeps what was sent to the gateway (amount, token, zip), the raw API
 * request and response texts, and the times of each.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// One request/response exchanged with a payment gateway.
    /// </summary>
    public class CCLog
    {
        [Key]
        public int id { get; set; }
        public Guid StoreId { get; set; }
        public Guid CustomerId { get; set; }
        public decimal amount { get; set; }
        public string token { get; set; }
        public string zip { get; set; }
        public DateTime logdatetime { get; set; }
        public string responsedata { get; set; }
        public string GatewayResponse { get; set; }
        public string ApiRequest { get; set; }
        public string ApiResponse { get; set; }
        /// <summary>
        /// The gap between ApiRequestDateTime and ApiResponseDateTime gives how long the gateway
        /// took to answer.
        /// </summary>
        public DateTime ApiRequestDateTime { get; set; }
        public DateTime ApiResponseDateTime { get; set; }
    }
}
