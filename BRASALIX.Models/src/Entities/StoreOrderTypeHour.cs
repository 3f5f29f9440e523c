/*
 * Holds one row per store and order type, keyed on both. Each open and close time is stored as a
 * text column and exposed as a nullable TimeSpan that parses the text through StoreTime on every
 * read and writes it back through StoreTime.Format on every set, so the text is the only stored
 * state. JsonIgnore on the text properties leaves JSON carrying the TimeSpan values instead.
 * Store.WeeklyHour reads the seven day pairs and their offsets in DayOfWeek order, Sunday first.
 */
using System;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRASALIX.Models
{
    /// <summary>
    /// A store's weekly hours and rules for one order type. A close time at or before the open
    /// time runs past midnight; the *Offset columns shift that day's open and close by minutes.
    /// FvOpen..FvClose is the window in which AllowedMaxOrders applies.
    /// </summary>
    public class StoreOrderTypeHour
    {
        /// <summary>
        /// Column(Order) fixes the key order: StoreId first, OrderTypeId second.
        /// </summary>
        [Key, Column(Order = 0)]
        public Guid StoreId { get; set; }
        [Key, Column(Order = 1)]
        public int OrderTypeId { get; set; }
        /// <summary>
        /// Linked by EF naming convention to OrderTypeId; Store copies it into each DayTimeRange.
        /// </summary>
        public virtual OrderType OrderType { get; set; }
        public int? DeliveryProcessorId { get; set; }
        /// <summary>
        /// The nullable DeliveryProcessorId makes this link optional.
        /// </summary>
        [ForeignKey("DeliveryProcessorId")]
        public virtual DeliveryProcessors DeliveryProcessors { get; set; }

        /// <summary>
        /// Mapped to the SunOpen column so the database name stays the plain day name while the C#
        /// name is taken by the TimeSpan view below.
        /// </summary>
        [Column("SunOpen"), JsonIgnore]
        public string SunOpenText { get; set; }
        /// <summary>
        /// Parses on every read with no caching; assigning goes straight to SunOpenText, so EF and
        /// JSON round-trips both pass through the text.
        /// </summary>
        [NotMapped]
        public TimeSpan? SunOpen { get { return StoreTime.Parse(SunOpenText); } set { SunOpenText = StoreTime.Format(value); } }
        [Column("SunClose"), JsonIgnore]
        public string SunCloseText { get; set; }
        [NotMapped]
        public TimeSpan? SunClose { get { return StoreTime.Parse(SunCloseText); } set { SunCloseText = StoreTime.Format(value); } }
        /// <summary>
        /// Minutes added to that day's open and close; for example, SunOpenOffset -15 with SunOpen
        /// 11:00 starts Sunday at 10:45. Null counts as 0.
        /// </summary>
        public int? SunOpenOffset { get; set; }
        public int? SunCloseOffset { get; set; }
        /// <summary>
        /// Monday to Saturday repeat the Sunday pattern: text column, parsed view, two offsets.
        /// </summary>
        [Column("MonOpen"), JsonIgnore]
        public string MonOpenText { get; set; }
        [NotMapped]
        public TimeSpan? MonOpen { get { return StoreTime.Parse(MonOpenText); } set { MonOpenText = StoreTime.Format(value); } }
        [Column("MonClose"), JsonIgnore]
        public string MonCloseText { get; set; }
        [NotMapped]
        public TimeSpan? MonClose { get { return StoreTime.Parse(MonCloseText); } set { MonCloseText = StoreTime.Format(value); } }
        public int? MonOpenOffset { get; set; }
        public int? MonCloseOffset { get; set; }
        [Column("TueOpen"), JsonIgnore]
        public string TueOpenText { get; set; }
        [NotMapped]
        public TimeSpan? TueOpen { get { return StoreTime.Parse(TueOpenText); } set { TueOpenText = StoreTime.Format(value); } }
        [Column("TueClose"), JsonIgnore]
        public string TueCloseText { get; set; }
        [NotMapped]
        public TimeSpan? TueClose { get { return StoreTime.Parse(TueCloseText); } set { TueCloseText = StoreTime.Format(value); } }
        public int? TueOpenOffset { get; set; }
        public int? TueCloseOffset { get; set; }
        [Column("WedOpen"), JsonIgnore]
        public string WedOpenText { get; set; }
        [NotMapped]
        public TimeSpan? WedOpen { get { return StoreTime.Parse(WedOpenText); } set { WedOpenText = StoreTime.Format(value); } }
        [Column("WedClose"), JsonIgnore]
        public string WedCloseText { get; set; }
        [NotMapped]
        public TimeSpan? WedClose { get { return StoreTime.Parse(WedCloseText); } set { WedCloseText = StoreTime.Format(value); } }
        public int? WedOpenOffset { get; set; }
        public int? WedCloseOffset { get; set; }
        [Column("ThuOpen"), JsonIgnore]
        public string ThuOpenText { get; set; }
        [NotMapped]
        public TimeSpan? ThuOpen { get { return StoreTime.Parse(ThuOpenText); } set { ThuOpenText = StoreTime.Format(value); } }
        [Column("ThuClose"), JsonIgnore]
        public string ThuCloseText { get; set; }
        [NotMapped]
        public TimeSpan? ThuClose { get { return StoreTime.Parse(ThuCloseText); } set { ThuCloseText = StoreTime.Format(value); } }
        public int? ThuOpenOffset { get; set; }
        public int? ThuCloseOffset { get; set; }
        [Column("FriOpen"), JsonIgnore]
        public string FriOpenText { get; set; }
        [NotMapped]
        public TimeSpan? FriOpen { get { return StoreTime.Parse(FriOpenText); } set { FriOpenText = StoreTime.Format(value); } }
        [Column("FriClose"), JsonIgnore]
        public string FriCloseText { get; set; }
        [NotMapped]
        public TimeSpan? FriClose { get { return StoreTime.Parse(FriCloseText); } set { FriCloseText = StoreTime.Format(value); } }
        public int? FriOpenOffset { get; set; }
        public int? FriCloseOffset { get; set; }
        [Column("SatOpen"), JsonIgnore]
        public string SatOpenText { get; set; }
        [NotMapped]
        public TimeSpan? SatOpen { get { return StoreTime.Parse(SatOpenText); } set { SatOpenText = StoreTime.Format(value); } }
        [Column("SatClose"), JsonIgnore]
        public string SatCloseText { get; set; }
        [NotMapped]
        public TimeSpan? SatClose { get { return StoreTime.Parse(SatCloseText); } set { SatCloseText = StoreTime.Format(value); } }
        public int? SatOpenOffset { get; set; }
        public int? SatCloseOffset { get; set; }

        /// <summary>
        /// The same text-backed pattern as the day times; Store's hour methods do not read these.
        /// </summary>
        [Column("FvOpen"), JsonIgnore]
        public string FvOpenText { get; set; }
        [NotMapped]
        public TimeSpan? FvOpen { get { return StoreTime.Parse(FvOpenText); } set { FvOpenText = StoreTime.Format(value); } }
        [Column("FvClose"), JsonIgnore]
        public string FvCloseText { get; set; }
        [NotMapped]
        public TimeSpan? FvClose { get { return StoreTime.Parse(FvCloseText); } set { FvCloseText = StoreTime.Format(value); } }
        /// <summary>
        /// A single nullable offset, with no separate open and close offsets as the days have.
        /// </summary>
        public int? FvOffset { get; set; }
        /// <summary>
        /// Plain int, so 0 when unset.
        /// </summary>
        public int AllowedMaxOrders { get; set; }

        /// <summary>
        /// ServiceTime is nullable while ServiceTimeInMins is a plain int defaulting to 0; both are
        /// kept.
        /// </summary>
        public int? ServiceTime { get; set; }
        public int ServiceTimeInMins { get; set; }
        /// <summary>
        /// MinOrder, DeliveryCharge and OnlineCashLimit are nullable, so an unset amount stays null
        /// rather than 0.
        /// </summary>
        public decimal? MinOrder { get; set; }
        public decimal? DeliveryCharge { get; set; }
        public decimal? OnlineCashLimit { get; set; }
        /// <summary>
        /// Nullable, so unset is distinct from false.
        /// </summary>
        public bool? OnlineCreditCardOnly { get; set; }
        public string TaxRate { get; set; }
        public bool DormeRenStore { get; set; }
    }
}
