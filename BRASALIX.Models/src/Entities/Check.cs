/*
 * Entity for an order row keyed by a long id. Scalar ids hold the links to store, customer, agent,
 * address, phone and driver. Virtual navigations carry the related store, customer, order type,
 * payment log, lines, payments and movie rentals.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A placed order.
    /// </summary>
    public class Check
    {
        [Key]
        public long id { get; set; }
        public long? NewId { get; set; }
        public Guid StoreId { get; set; }
        public Guid CustomerId { get; set; }
        public Guid? AgentId { get; set; }
        /// <summary>
        /// Nullable, so an order may be saved with no address or phone.
        /// </summary>
        public int? AddressId { get; set; }
        public int? PhoneId { get; set; }
        /// <summary>
        /// Required, unlike AddressId; OrderType.DefaultServiceTime takes this value and quotes 45
        /// minutes for delivery, 15 for any other type.
        /// </summary>
        public int OrderTypeId { get; set; }
        public int? CheckSourceId { get; set; }
        public int StatusId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? CloseTime { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? NeededTime { get; set; }
        public DateTime? SalesDate { get; set; }
        public DateTime? RouteTime { get; set; }
        public int? AdvancedMinutes { get; set; }
        public int? DriverID { get; set; }
        public int ModifiedCount { get; set; }
        /// <summary>
        /// Amount and PLUSubtotal are nullable, so readers must handle an order saved without
        /// totals.
        /// </summary>
        public decimal? Amount { get; set; }
        public decimal? PLUSubtotal { get; set; }
        public string IPAddress { get; set; }
        public string UserAgent { get; set; }
        public string TableNumber { get; set; }
        public bool IsCurbSide { get; set; }
        public string VehicleColor { get; set; }
        public string VehicleType { get; set; }
        public string PlaceOrder { get; set; }

        public virtual Store Store { get; set; }
        public virtual UserProfile Customer { get; set; }
        public virtual Address Address { get; set; }
        public virtual Phone Phone { get; set; }
        public virtual OrderType OrderType { get; set; }
        public virtual CCLog CCLog { get; set; }
        /// <summary>
        /// Holds every line of the order in one flat collection, modifiers and coupon lines
        /// included; CheckItem.ParentItemId and CouponItemId give the nesting.
        /// </summary>
        public virtual ICollection<CheckItem> Items { get; set; }
        /// <summary>A List, as OrderController tests Medias for List&lt;CheckMedia&gt;.</summary>
        public virtual List<CheckMedia> Medias { get; set; }
        public virtual ICollection<MovieCheckItem> Movies { get; set; }
    }
}
