/*
 * Web API endpoints that find stores near a point or address, report their hours and order types,
 * and record a customer's chosen store. ValidateServiceTime is the shared availability check:
 * LocateStores calls it once per order type of each nearby store, and the warning string it sets
 * (null when open) becomes that order type's Status. Store records come from Uow.Instance
 * repositories, and the customer and store come from CurrentUser and CurrentStore on the base
 * controller. Every endpoint answers with HTTP 200: results are wrapped with Response.OnSuccess,
 * and any exception becomes Response.OnFailure with its message, so callers must inspect the
 * payload rather than the status code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using BRASALIX.Models;
using BRASALIX.Utility;
using Web.Utility;
using BriveVex.Controllers.Base;
using BriveVex.Models;

namespace BriveVex.Controllers
{
    
    public class StoreController : BaseApiController
    {
        /// <summary>
        /// Sets ServiceTimeWarning to null when the order type can be served at the intended time,
        /// and otherwise to a warning key or the store hours' Reason; every path assigns it before
        /// returning. The checks run in a fixed order: the time is not in the past, no time slot is
        /// full, and the time falls within the store hours for that order type.
        /// </summary>
        public void ValidateServiceTime(Store Store, int OrderTypeId, out string ServiceTimeWarning, DateTime? IntendedServiceTime = null)
        {
            // With no intended time the check uses the current time converted to the store's time
            // zone, so the past-time test is skipped. A supplied time is compared against that
            // same store-local now, so callers must pass store-local times.
            if (!IntendedServiceTime.HasValue)
            { IntendedServiceTime = DateTimeHelper.ServerToLocalTime(DateTime.Now, Store.TimeZone); }
            else if (IntendedServiceTime < DateTimeHelper.ServerToLocalTime(DateTime.Now, Store.TimeZone))
            {
                ServiceTimeWarning = "ServiceTimeShouldBeAFutureTime";
                return;
            }

            // One minute is added before the slot test. Example: with an intended time of 18:00
            // the probe is 18:01, so a slot from 17:45 to 18:00 no longer blocks it, while a slot
            // from 18:00 to 18:15 does.
            var tstime = IntendedServiceTime.Value.AddMinutes(1);
            // The database query keeps only slots whose start is no earlier than the probe minus
            // that slot's own BlockSlotTimeMinutes, which narrows the candidates.
            // DbFunctions.AddMinutes lets this per-row arithmetic run in SQL.
            List<StoreTimeSlotValues> tsExist = Uow.Instance.RepoOf<StoreTimeSlotValues>().GetAll().Where(s => s.StoreId == Store.id && s.OrderTypeId == OrderTypeId && s.BlockSlotTime >= DbFunctions.AddMinutes(tstime, -s.BlockSlotTimeMinutes)).Distinct().ToList();

            // The exact containment test, inclusive at both ends, then runs in memory on the
            // narrowed list.
            tsExist = tsExist.Where(s => tstime >= s.BlockSlotTime && tstime <= s.BlockSlotTimeEnd).ToList();
            if (tsExist.Any())
            {
                ServiceTimeWarning = "ServiceTimeSlotIsFull";
                return;
            }

            // GetStoreHour picks the hours for this order type on the intended day; a null result
            // goes straight to the closed warning.
            var todayHours = Store.GetStoreHour(OrderTypeId, IntendedServiceTime.Value);
            if (todayHours != null)
            {
                if (IntendedServiceTime.Value >= todayHours.Start &&
                    IntendedServiceTime.Value <= todayHours.End)
                {
                    ServiceTimeWarning = null;
                    return;
                }
                else if (IntendedServiceTime.Value < todayHours.Start && IntendedServiceTime.Value.Date != todayHours.Start.Date)
                {
                    // When the time is before the opening and the opening falls on a different
                    // date, the previous day's hours are tried, so a time inside a range that
                    // began the day before can still pass.
                    todayHours = Store.GetStoreHour(OrderTypeId, IntendedServiceTime.Value.AddDays(-1));
                    if (todayHours != null)
                    {
                        if (IntendedServiceTime.Value >= todayHours.Start &&
                            IntendedServiceTime.Value <= todayHours.End)
                        {
                            ServiceTimeWarning = null;
                            return;
                        }
                    }

                }
            }
            
            // Reached when no range matched or no hours exist; the key depends on whether the
            // order type is delivery.
            if (OrderTypeId == (int)OrderTypes.Delivery) { ServiceTimeWarning = "DeliveryNotAvailable"; }
            else { ServiceTimeWarning = "StoreClosed"; }

            // A non-empty Reason on the hours overrides the generic key. After the fallback above,
            // todayHours holds the previous day's hours, so their Reason is the one used.
            if (todayHours != null && !string.IsNullOrEmpty(todayHours.Reason))
            {
                ServiceTimeWarning = todayHours.Reason;
            } 
        }

        #region Location

        /// <summary>
        /// Searches by lat and lng, or by addr when one is given, in which case the geocoded point
        /// replaces any supplied coordinates.
        /// </summary>
        [Route("api/store/locate")]
        [HttpGet]
        public IHttpActionResult LocateStores(double lat = 0, double lng = 0, string addr = null)
        {
            try
            {
                int OrderTypeId = CurrentUser.OrderTypeId;
                List<object> StoreInfolist = new List<object>();
                if (addr != null)
                {
                    GeoLocation? location = GeoService.ResolveAddress(addr);
                    if (location.HasValue)
                    {
                        lat = location.Value.Lat;
                        lng = location.Value.Lng;
                    }
                    else
                    {
                        // An address that cannot be geocoded returns a successful response with an
                        // empty List rather than a failure.
                        object Store = new
                        {
                            List = StoreInfolist
                        };
                        return Ok(Response.OnSuccess(Store));
                    }
                }

                // Store ids within the configured radius, limited to the current franchise.
                var nearbyStoreIds = Uow.Instance.GetStoresByLocation(lat, lng, AppSettings.NearbyStoreSearchRadiusInMiles, Franchise.id.ToString()).ToList();

                // When the AllowedStoreOnMap setting is non-empty, ids missing from
                // GetAllowStoreOnMapIds are dropped; an empty setting keeps every nearby store.
                if (!string.IsNullOrEmpty(AppSettings.AllowedStoreOnMap))
                {
                    var AllowedStoreOnMap = GetAllowStoreOnMapIds();
                    nearbyStoreIds.RemoveAll(r => !AllowedStoreOnMap.Any(a => a == r));
                }

                foreach (var storeId in nearbyStoreIds)
                {
                    string ots = "";
                    List<object> listOtTypes = new List<object>();
                    Store Store = Uow.Instance.RepoOf<Store>().GetById(storeId);
                    // The master store and an empty id get no order-type details. The later
                    // non-null check still lists them, with an empty ordertypes list and an empty
                    // Status.
                    if (Store != null && Store.id!=Guid.Empty && Store.id != AppSettings.MasterStoreID)
                    {
                        List<BRASALIX.Models.DayTimeRange> storeHourweekly = Store.GetStoreHourWeeklyOrderTypeHours();
                        foreach (StoreOrderTypeHour item in Store.StoreOrderTypeHours)
                        {
                            string stot;
                            string hrs = string.Empty;
                            // Picks the weekly range for this order type whose WeekDate falls on
                            // the server's current weekday. If none matches, timeRang is null and
                            // the next line throws, which the outer catch turns into a failure for
                            // the whole search.
                            BRASALIX.Models.DayTimeRange timeRang = storeHourweekly.Where(s => s.OrderTypeId.Equals(item.OrderTypeId) && s.WeekDate.DayOfWeek == DateTime.Now.DayOfWeek).FirstOrDefault();
                            // A range shorter than 60 minutes is shown as Closed. Otherwise start
                            // and end are converted to store-local time and shown on a 12-hour
                            // clock, for example 11:00 AM-10:00 PM.
                            if (timeRang.TimeRange.End.Subtract(timeRang.TimeRange.Start).TotalMinutes < 60) { hrs = "Closed"; }
                            else { hrs = DateTimeHelper.ServerToLocalTime(timeRang.TimeRange.Start, Store.TimeZone).ToString("hh:mm tt") + "-" + DateTimeHelper.ServerToLocalTime(timeRang.TimeRange.End, Store.TimeZone).ToString("hh:mm tt"); }
                            // No intended time is passed, so the status reflects availability
                            // right now.
                            ValidateServiceTime(Store, item.OrderTypeId, out stot);
                            listOtTypes.Add(
                                new
                                {
                                    Id = item.OrderType.Id,
                                    LongName = item.OrderType.LongName,
                                    ShortName = item.OrderType.Name,
                                    Sequence = item.OrderType.Sequence,
                                    WebOnly = item.OrderType.WebOnly,
                                    TradingHours = hrs,
                                    Status = stot,
                                    all_hours = Store.GetStoreHoursWeekly().Where(s => s.OrderTypeId == item.OrderTypeId && s.WeekDate.Date == DateTime.Now.Date),
                                    StoreId = Store.id
                                });
                            // This is overwritten on each pass, so the store-level Status is the
                            // status of the last order type in StoreOrderTypeHours.
                            ots = stot;
                        }
                    }

                    if (Store != null)
                    {
                        var storehoursToday = Store.GetStoreHoursForToday();
                        // True when a catering PDF named after the store number exists under the
                        // franchise's content URL; the check runs for every listed store.
                        bool calenderFlag = UrlsHelper.IsUrlExists(Franchise.Url + "/content/" + Franchise.brandname + "/menu/" + Store.StoreNumber + "catering.pdf");
                        // A store whose address has no location is placed at the searched
                        // coordinates.
                        StoreInfolist.Add(
                             new
                             {
                                 StoreId = Store.id,
                                 StoreNumber = Store.StoreNumber,
                                 PhoneNumber = Store.PhoneNumber ?? "",
                                 Address = Store.Address.FullAddressMinusStreet2.Trim(),
                                 geoLocation = new
                                 {
                                     lng = Store.Address.Location != null ? Store.Address.Location.Lng : lng,
                                     lat = Store.Address.Location != null ? Store.Address.Location.Lat : lat
                                 },
                                 storehours = storehoursToday,
                                 FVNote = Store.FV_History,
                                 TimeZone = Store.TimeZone,
                                 StoreNickName = Store.NickName.ToUpper(),
                                 ordertypes = listOtTypes,
                                 Status = ots,
                                 calendarflag= calenderFlag
                             }
                             );
                    }
                }


                object StoreList = new
                {
                    List = StoreInfolist
                };
                return Ok(Response.OnSuccess(StoreList));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
                    
        /// <summary>
        /// Returns every order type's hours for the week, ordered day by day from the server's
        /// current weekday, with each range's Reason replaced by a display string.
        /// </summary>
        [Route("api/store/StoreHourWeekly")]
        [HttpGet]
        public IHttpActionResult StoreHourWeekly(Guid id)
        {
            try
            {
                // An empty Guid is rejected. An id with no matching store leaves store null, so
                // the following calls throw and are reported through the catch.
                if (id.Equals(default(Guid)))
                {
                    return Ok(Response.OnFailure("Store id is null."));
                }

                var store = Uow.Instance.RepoOf<Store>().GetById(id);

                List<BRASALIX.Models.DayTimeRange> storeHourweekly = store.GetStoreHourWeeklyOrderTypeHours();
                // A zero TimeZone is replaced by -5 on the loaded entity. This happens after the
                // weekly ranges are fetched but before they are formatted.
                if (store.TimeZone.Equals(0)) { store.TimeZone = -5; }

                foreach (BRASALIX.Models.DayTimeRange timeRang in storeHourweekly)
                {
                    // Reason on each range is overwritten with Closed for spans under 60 minutes,
                    // or with the store-local 12-hour span otherwise.
                    if (timeRang.TimeRange.End.Subtract(timeRang.TimeRange.Start).TotalMinutes < 60) { timeRang.TimeRange.Reason = "Closed"; }
                    else { timeRang.TimeRange.Reason = DateTimeHelper.ServerToLocalTime(timeRang.TimeRange.Start, store.TimeZone).ToString("hh:mm tt") + "-" + DateTimeHelper.ServerToLocalTime(timeRang.TimeRange.End, store.TimeZone).ToString("hh:mm tt"); }
                }

                List<object> StoreHourWeekly_list = new List<object>();
                // The thread culture is forced to en-US so that GetDayName returns English names.
                // These must match DayOfWeek.ToString() in the filter below; under another culture
                // no hours would match.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                // Rotates the week so it starts today. With today Wednesday (3), Wednesday maps to
                // 0, Thursday to 1, and Tuesday to (2 - 3 + 7) % 7 = 6.
                var odays = Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().OrderBy(x => ((int)x - (int)DateTime.Now.DayOfWeek + 7) % 7).Select(x => System.Globalization.DateTimeFormatInfo.CurrentInfo.GetDayName(x)).ToList();

                // Sorting by order type first makes each day's entries come out grouped by
                // OrderTypeId.
                storeHourweekly = storeHourweekly.OrderBy(x => x.OrderTypeId).ToList();

                foreach (string day in odays)
                {
                    var weekHours = storeHourweekly.Where(x => x.WeekDate.DayOfWeek.ToString() == day);
                    foreach (BRASALIX.Models.DayTimeRange storeHour in weekHours)
                    {
                        StoreHourWeekly_list.Add(
                        new
                        {
                            ordertypes = storeHour.OrderType,
                            OrderTypeid = storeHour.OrderTypeId,
                            Day = day.ToString(),
                            Date = storeHour.WeekDate,
                            TimeRange = storeHour.TimeRange,
                        });
                    }

                }

                object StoreHourWeekly = new
                {
                    List = StoreHourWeekly_list
                };
                return Ok(Response.OnSuccess(StoreHourWeekly));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Looks up one store by id; a missing store makes the property reads throw, which is
        /// returned as a failure. Delivery is always reported as true, and a missing location is
        /// reported as 0,0.
        /// </summary>
        [Route("api/store")]
        [HttpGet]
        public IHttpActionResult StoreById(string StoreId)
        {
            try
            {
                List<object> StoreInfolist = new List<object>();
                Store Store = Uow.Instance.RepoOf<Store>().GetById(StoreId);

                var storehoursToday = Store.GetStoreHoursForToday();
                StoreInfolist.Add(
                    new
                    {
                        StoreId = Store.id,
                        StoreNumber = Store.StoreNumber,
                        StoreName = Store.Franchise,
                        PhoneNumber = Store.PhoneNumber ?? "",
                        Address = Store.Address.FullAddressMinusStreet2.Trim(),
                        FVNote = Store.FV_History,
                        geoLocation = new
                        {
                            lng = Store.Address.Location != null ? Store.Address.Location.Lng : 0,
                            lat = Store.Address.Location != null ? Store.Address.Location.Lat : 0
                        },
                        storehours = storehoursToday,
                        Delivery = true,
                        StoreNickName = Store.NickName.ToUpper(),
                        StoreNumberOnly = Store.StoreNumber
                    }
                    );


                object StoreInfos = new
                {
                    List = StoreInfolist
                };
                return Ok(Response.OnSuccess(StoreInfos));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Returns the same details as StoreById, plus weekly hours, addresses and an employee
        /// login URL, and also makes this store the customer's default.
        /// </summary>
        [Route("api/SelectStoreById")]
        [HttpGet]
        public IHttpActionResult SelectStoreById(string StoreId)
        {
            try
            {
                List<object> StoreInfolist = new List<object>();
                Store Store = Uow.Instance.RepoOf<Store>().GetById(StoreId);

                var storehoursToday = Store.GetStoreHoursForToday();
                var storehoursWeekly = Store.GetStoreHoursWeekly();
                StoreInfolist.Add(
                    new
                    {
                        StoreId = Store.id,
                        StoreNumber = Store.StoreNumber,
                        StoreName = Store.Franchise,
                        PhoneNumber = Store.PhoneNumber ?? "",
                        Address = Store.Address.FullAddressMinusStreet2.Trim(),
                        geoLocation = new
                        {
                            lng = Store.Address.Location != null ? Store.Address.Location.Lng : 0,
                            lat = Store.Address.Location != null ? Store.Address.Location.Lat : 0
                        },
                        storehours = storehoursToday,
                        FVNote = Store.FV_History,
                        Delivery = true,
                        StoreNickName = Store.NickName.ToUpper(),
                        Addresses = Store.Addresses,
                        StoreNumberOnly= Store.StoreNumber,
                        EmployeeLoginUrl = ((!string.IsNullOrEmpty(Store.ExternalUrl) && !Store.ExternalUrl.StartsWith("http")) ? "http://" +  Store.ExternalUrl  : Store.ExternalUrl)
                    }
                    );
                // StoreDefault set here is the value StoreMenuController.Deals reads.
                // SaveIfAuthUser is then called with the updated user.
                CurrentUser.StoreDefault = Store.id;
                CurrentUser.OrderTypeId = CurrentUser.OrderTypeId;
                SaveIfAuthUser(CurrentUser);

                object StoreInfos = new
                {
                    List = StoreInfolist,
                    StoreHours = storehoursWeekly
                };

                return Ok(Response.OnSuccess(StoreInfos));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Lists the order types a store offers, one per StoreOrderTypeHours entry; an unknown id
        /// gives an empty list rather than a failure.
        /// </summary>
        [Route("api/store/ordertype")]
        [HttpGet]
        public IHttpActionResult StoreOrderType(string StoreId)
        {
            try
            {
                List<OrderType> orderTypes = new List<OrderType>();
                Store Store = Uow.Instance.RepoOf<Store>().GetById(StoreId);

                if (Store != null)
                {

                    orderTypes = Store.StoreOrderTypeHours.Select(o => o.OrderType).ToList();

                }
                return Ok(Response.OnSuccess(orderTypes));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Uses the current store and the customer's order type. The weekly ranges are grouped by
        /// OrderType, and only the first group is returned, or null when there are none.
        /// </summary>
        [Route("api/store/timing")]
        [HttpGet]
        public IHttpActionResult StoreTimingByOrderId()
        {
            try
            {
                Store Store = Uow.Instance.RepoOf<Store>().GetById(CurrentStore.id);

                var storeTimings = Store.GetStoreHourWeeklyOrderTypeHours().Where(s => s.OrderTypeId == CurrentUser.OrderTypeId).GroupBy(s => s.OrderType).Distinct().ToList();


                return Ok(Response.OnSuccess(storeTimings.FirstOrDefault()));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        #endregion



        #region  OrderTpyes


        /// <summary>
        /// Returns the order types flagged WebOnly.
        /// </summary>
        [Route("api/Order/OrderTypes")]
        [HttpGet]
        public IHttpActionResult GetOrderTypes()
        {
            try
            {
                var orderTypes = (from o in Uow.Instance.RepoOf<OrderType>().GetAll()
                                  where o.WebOnly == true
                                  select o);
                if (orderTypes != null)
                {
                    return Ok(Response.OnSuccess(orderTypes));
                }
                return Ok(Response.OnNotFound("No OrderType Found"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }
        #endregion
    }
}
