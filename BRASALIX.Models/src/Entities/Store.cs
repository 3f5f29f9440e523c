/*
 * Store entity whose computed members turn its hour rows into concrete date ranges. GetStoreHour
 * looks for a special-hours row matching the date and order type and otherwise falls back to
 * WeeklyHour, which picks the weekday's open and close from the order type's weekly row; both
 * paths end in Range, which applies minute offsets and rolls an overnight close into the next day.
 * Week crosses every weekly row with the seven days starting today, feeding the weekly and today
 * lists. NoFutureDaysList reads nofuturedays, accepting day names or numbers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace BRASALIX.Models
{
    /// <summary>
    /// A store of a franchise. Its hours come from StoreOrderTypeHours (weekly, per order type) and
    /// StoreSpecialHours (per date); nofuturedays lists the weekdays, e.g. "0,6" (0 = Sunday) or
    /// "Sunday,Saturday", for which no future order is taken.
    /// </summary>
    public class Store
    {
        [Key]
        public Guid id { get; set; }
        public string StoreNumber { get; set; }
        public string description { get; set; }
        public string PhoneNumber { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Tags { get; set; }
        public Guid FranchiseId { get; set; }
        public Guid? OwnerId { get; set; }
        public Guid? GroupMasterStoreID { get; set; }
        public int TimeZone { get; set; }
        public bool Active { get; set; }
        public bool OnlineActive { get; set; }
        public bool UseDigitale { get; set; }
        public string SupervisorName { get; set; }
        public string ManagerName { get; set; }
        public string TeamSupportAPI { get; set; }
        public string TeamSupportOrgID { get; set; }
        public string LaborRules { get; set; }
        public string FV_RM_Email { get; set; }
        public string FV_DM_Email { get; set; }
        public string FV_History { get; set; }
        public string OrderCCEmails { get; set; }
        public bool? AlwaysSendOrderConfirmation { get; set; }
        public string Payment_MerchantId { get; set; }
        public string Payment_Password { get; set; }
        public int? OnlineCreditProcessorId { get; set; }
        public int? OnlineGiftProcessorId { get; set; }
        public string OnlineCreditMerchantId { get; set; }
        public string OnlineGiftMerchantId { get; set; }
        public string OnlineCreditLogin { get; set; }
        public string OnlineGiftLogin { get; set; }
        public bool? RequireCVV { get; set; }
        public bool? RequireZip { get; set; }
        public bool AllowAuthOnMismatch { get; set; }
        public int CouponPauseTime { get; set; }
        public int CouponRotateSpeed { get; set; }
        public int PolldayStart { get; set; }
        public int PolldayEnd { get; set; }
        public bool AllowDownload { get; set; }
        public bool PollSendCustomers { get; set; }
        public bool WarningEmailSent { get; set; }
        public bool AllowUploadOldCheck { get; set; }
        public bool AllowUploadCustomer { get; set; }
        public bool AllowPyriPath { get; set; }
        public DateTime? LastConversionDate { get; set; }
        public int? GoogleConversionTrackingId { get; set; }
        public decimal BoostCost { get; set; }
        /// <summary>
        /// Parsed by NoFutureDaysList; entries are comma-separated and case-insensitive.
        /// </summary>
        public string nofuturedays { get; set; }

        /// <summary>
        /// Navigation properties are virtual, so EF can load them lazily when proxies are enabled.
        /// </summary>
        public virtual Franchise Franchise { get; set; }
        public virtual UserProfile Owner { get; set; }
        public virtual PaymentProcessor OnlineCreditProcessor { get; set; }
        public virtual PaymentProcessor OnlineGiftProcessor { get; set; }
        public virtual GoogleConversionTracking GoogleConversionTracking { get; set; }
        public virtual ICollection<StorePaymentProcessor> PaymentProcessors { get; set; }
        public virtual ICollection<StoreTable> StoreTables { get; set; }
        public virtual ICollection<Address> Addresses { get; set; }
        public virtual ICollection<StoreOrderTypeHour> StoreOrderTypeHours { get; set; }
        public virtual ICollection<StoreSpecialHour> StoreSpecialHours { get; set; }

        public string NickName { get; set; }
        public string ExternalUrl { get; set; }
        public string PaymentMethod { get; set; }
        public string ShowBillingAddress { get; set; }
        public string AcceptorID { get; set; }
        public string HeartLandPublicKey { get; set; }
        public string HeartLandPrivateKey { get; set; }
        public string ClearentPublicKey { get; set; }
        public string ClearentPrivateKey { get; set; }
        public decimal CCServiceFee { get; set; }
        public bool IsFlatFee { get; set; }
        public bool CheckStore { get; set; }
        public bool CurbSide { get; set; }
        public bool AddProdModPlu { get; set; }
        public bool ApplyTradePrice { get; set; }
        public bool ShowCalorie { get; set; }
        public int MaxCoupons { get; set; }
        public int DuplicateOrderTimeout { get; set; }
        public int MultiTokenOffSetDays { get; set; }
        public DateTime? RedirectToParent { get; set; }

        /// <summary>The store's own address: type "Store", belonging to no user.</summary>
        [NotMapped]
        public Address Address { get { return Addresses == null ? null : Addresses.FirstOrDefault(a => a.Type == "Store" && a.UserId == null); } }

        /// <summary>
        /// Entries go through Enum.TryParse with ignoreCase: "sunday, 6" gives [0, 6], while an
        /// unknown word such as "sat" is skipped. A numeric entry parses even outside 0-6, so "9"
        /// adds 9. Null or empty gives an empty list.
        /// </summary>
        [NotMapped]
        public List<int> NoFutureDaysList
        {
            get
            {
                var days = new List<int>();
                DayOfWeek day;
                foreach (var d in (nofuturedays ?? "").Split(','))
                    if (Enum.TryParse(d.Trim(), true, out day))
                        days.Add((int)day);
                return days;
            }
        }

        /// <summary>Today is one of the days without future orders.</summary>
        [NotMapped]
        public bool IsNoFutureDay { get { return NoFutureDaysList.Contains((int)DateTime.Now.DayOfWeek); } }

        /// <summary>
        /// The hours of an order type on a date: the date's special hours if any, else the weekly
        /// hours. A range never returns null; a closed day has no Start or End, and a special day
        /// gives its reason.
        /// </summary>
        public TimeRange GetStoreHour(long orderTypeId, DateTime date)
        {
            // Matches by date part and order type; with several matches the first in collection
            // order wins. A null collection means no special hours.
            var special = StoreSpecialHours == null ? null : StoreSpecialHours.FirstOrDefault(s => s.Date.Date == date.Date && s.OrderTypeId == orderTypeId);
            if (special == null)
                return WeeklyHour(StoreOrderTypeHours == null ? null : StoreOrderTypeHours.FirstOrDefault(h => h.OrderTypeId == orderTypeId), date);
            // Without a Reason row the reason stays null.
            var reason = special.Reason != null ? special.Reason.Name : null;
            // A closed special day, or one missing either time, returns a range with no Start or
            // End, so it overrides open weekly hours for that date.
            if (special.Closed || !special.OpenHour.HasValue || !special.CloseHour.HasValue)
                return new TimeRange { Reason = reason ?? "Store Closed" };
            // Special hours take no offsets, unlike weekly ones.
            return Range(date, special.OpenHour.Value, special.CloseHour.Value, 0, 0, reason);
        }

        /// <summary>Today's hours of each order type.</summary>
        public List<DayTimeRange> GetStoreHoursForToday()
        {
            // Builds all seven days for each order type and keeps the entries dated today, one per
            // weekly row.
            return GetStoreHoursWeekly().Where(d => d.WeekDate == DateTime.Today).ToList();
        }

        /// <summary>The hours of each order type on the seven days from today.</summary>
        public List<DayTimeRange> GetStoreHoursWeekly()
        {
            // Each day goes through GetStoreHour, so special hours for that date and order type
            // replace the weekly ones.
            return Week((h, date) => GetStoreHour(h.OrderTypeId, date));
        }

        /// <summary>The weekly hours of each order type on the seven days from today, special hours left out.</summary>
        public List<DayTimeRange> GetStoreHourWeeklyOrderTypeHours()
        {
            // WeeklyHour alone, so closures and special times on particular dates are not
            // reflected.
            return Week(WeeklyHour);
        }

        /// <summary>
        /// Yields seven entries per weekly row, grouped by row and then by day starting at
        /// DateTime.Today; two rows give 14 entries. A null StoreOrderTypeHours gives an empty
        /// list, and an order type with no weekly row never appears even if it has special hours.
        /// </summary>
        private List<DayTimeRange> Week(Func<StoreOrderTypeHour, DateTime, TimeRange> hours)
        {
            return (from h in StoreOrderTypeHours ?? new List<StoreOrderTypeHour>()
                    from i in Enumerable.Range(0, 7)
                    let date = DateTime.Today.AddDays(i)
                    select new DayTimeRange { WeekDate = date, OrderTypeId = h.OrderTypeId, OrderType = h.OrderType, TimeRange = hours(h, date) }).ToList();
        }

        private static TimeRange WeeklyHour(StoreOrderTypeHour h, DateTime date)
        {
            // No weekly row for the order type, as GetStoreHour can pass, gives an empty range
            // meaning closed.
            if (h == null)
                return new TimeRange();
            // Entries follow DayOfWeek order, Sunday = 0, so the cast indexes the matching day.
            var day = new[]
            {
                (h.SunOpen, h.SunClose, h.SunOpenOffset, h.SunCloseOffset),
                (h.MonOpen, h.MonClose, h.MonOpenOffset, h.MonCloseOffset),
                (h.TueOpen, h.TueClose, h.TueOpenOffset, h.TueCloseOffset),
                (h.WedOpen, h.WedClose, h.WedOpenOffset, h.WedCloseOffset),
                (h.ThuOpen, h.ThuClose, h.ThuOpenOffset, h.ThuCloseOffset),
                (h.FriOpen, h.FriClose, h.FriOpenOffset, h.FriCloseOffset),
                (h.SatOpen, h.SatClose, h.SatOpenOffset, h.SatCloseOffset)
            }[(int)date.DayOfWeek];
            // A day missing its open or close time counts as closed, with no reason.
            if (!day.Item1.HasValue || !day.Item2.HasValue)
                return new TimeRange();
            // Unset offsets count as zero minutes.
            return Range(date, day.Item1.Value, day.Item2.Value, day.Item3 ?? 0, day.Item4 ?? 0, null);
        }

        /// <summary>
        /// open..close on the date, each moved by its offset in minutes; a close at or before the
        /// open ends the next day.
        /// </summary>
        private static TimeRange Range(DateTime date, TimeSpan open, TimeSpan close, int openOffset, int closeOffset, string reason)
        {
            // Example: open 11:00, close 02:00, openOffset -15 on a Friday gives Start Friday
            // 10:45 and End Saturday 02:00. Equal open and close make a 24-hour range.
            if (close <= open)
                close = close.Add(TimeSpan.FromDays(1));
            // Offsets apply after the rollover, so a close offset can push End further past
            // midnight or pull it back before it.
            return new TimeRange { Start = date.Date.Add(open).AddMinutes(openOffset), End = date.Date.Add(close).AddMinutes(closeOffset), Reason = reason };
        }
    }
}
