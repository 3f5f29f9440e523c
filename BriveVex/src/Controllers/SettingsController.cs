/*
 * Web API endpoints for franchise settings and resources, driver location, push-notification
 * device tokens, driver orders, order status and order images. Most actions reach the database
 * through Uow.Instance.RepoOf<T>(). Writes are staged with Add or Update and are saved only when
 * Uow.Instance.Commit() runs afterwards. CurrentUser and Franchise come from the base controller
 * and scope what each query returns. Actions with a try/catch turn any exception into
 * Response.OnFailure(ex.Message), so callers get HTTP 200 and must inspect the wrapped payload to
 * tell success from failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using BRASALIX.Models;
using BRASALIX.Models.EntityModel;
using System.Resources;
using BriveVex.Models;
using System.Data.Entity;
using System.IO;
using System.Web.Hosting;

namespace BriveVex.Controllers
{
    public class SettingsController : Base.BaseApiController
    {
        /// <summary>
        /// read data from webconfig
        /// set data to franchisesetting
        /// return franchise list
        /// </summary>
        /// <returns></returns>
        [Route("api/SetAppSetting")]
        [HttpPost]
        public IHttpActionResult SetAppSetting()
        {
            // The cast yields null if the section is not a NameValueCollection, and the AllKeys
            // access below would then throw a NullReferenceException.
            NameValueCollection AppSettings = ConfigurationManager.GetSection("appSettings") as NameValueCollection;
            List<FranchiseSetting> franchiseSettings = new List<FranchiseSetting>();
            // Signing secrets and API keys stay on the server.
            foreach (string item in AppSettings.AllKeys.Where(key => !key.EndsWith("Secret") && !key.EndsWith("Key")))
            {
                // Each key that survives the filter becomes one franchise-wide setting, with the
                // fixed franchise id and a null StoreId. EndsWith here is case-sensitive:
                // "PaymentKey" and "ApiSecret" are dropped, while "Paymentkey" or "KeyName" are
                // kept.
                var setting = new FranchiseSetting
                {
                    FranchiseId = new Guid("61F4DE40-CE79-EA11-80EC-BC764E1041A0"),
                    StoreId = null,
                    SettingKey = item,
                    SettingValue = AppSettings[item]
                };
                franchiseSettings.Add(setting);
            }
            // The settings are only built and returned; nothing in this action goes through Uow,
            // so the database is not touched.
            return Ok(franchiseSettings);
        }
        /// <summary>
        /// Not using for now
        /// </summary>
        /// <returns></returns>
        [Route("api/SetAppResource")]
        [HttpPost]
        public IHttpActionResult SetAppResource()
        {
            List<FranchiseResource> franchiseResource = new List<FranchiseResource>();
            // MapPath turns the app-relative path into a physical one, and the using block
            // disposes the reader once enumeration ends. Each entry comes back as a
            // DictionaryEntry key/value pair.
            using (ResXResourceReader reader = new ResXResourceReader((HttpContext.Current.Server.MapPath("~/AppResources/Fendaren/Resource.resx"))))
            {
                foreach (System.Collections.DictionaryEntry item in reader)
                {
                    // Every entry is tied to the same fixed franchise id. A null resource value
                    // would throw a NullReferenceException at ToString.
                    var resource = new FranchiseResource
                    {
                        FranchiseId = Guid.Parse("5DBF5C95-40D5-E711-80CB-BC764E1097A4"),
                        ResourceKey = item.Key.ToString(),
                        ResourceValue = item.Value.ToString()
                    };
                    franchiseResource.Add(resource);

                }
            }

            foreach (FranchiseResource item in franchiseResource)
            {
                // The item is staged and then committed inside the loop, so each resource gets its
                // own commit. If one fails part way, the earlier ones stay saved and the exception
                // escapes, because there is no catch here.
                Uow.Instance.RepoOf<FranchiseResource>().Add(item, false);
                Uow.Instance.Commit();
            }

            return Ok();
        }
        /// <summary>
        /// Not using for now
        /// </summary>
        /// <returns></returns>
        [Route("api/SetPaymentProcessorResource")]
        [HttpPost]
        public IHttpActionResult SetPaymentProcessorResource()
        {
            List<PaymentProcessorResource> franchiseResource = new List<PaymentProcessorResource>();
            // Reads the same way as SetAppResource, but every entry is assigned the fixed
            // processor id 4.
            using (ResXResourceReader reader = new ResXResourceReader((HttpContext.Current.Server.MapPath("~/AppResources/HostedPaymentErrorMessage.resx"))))
            {
                foreach (System.Collections.DictionaryEntry item in reader)
                {
                    var resource = new PaymentProcessorResource
                    {
                        PaymentProcessorId = 4,
                        ResourceKey = item.Key.ToString(),
                        ResourceValue = item.Value.ToString()
                    };
                    franchiseResource.Add(resource);

                }
            }

            foreach (PaymentProcessorResource item in franchiseResource)
            {
            }

            return Ok();
        }
        /// <summary>
        /// Gets all setting for franchiseId or storeId
        /// </summary>
        /// <returns></returns>
        [Route("api/settings")]
        [HttpGet]
        public IHttpActionResult Get()
        {
            // Selects rows that match either the user's franchise or the user's default store, so
            // both franchise-wide and store-level rows arrive in one query.
            var settings = Uow.Instance.RepoOf<FranchiseSetting>().GetAll().Where(r => r.FranchiseId == CurrentUser.FranchiseId || r.StoreId == CurrentUser.StoreDefault);
            // General settings are the rows with no store: a null Nullable StoreId formats as an
            // empty string, which IsNullOrEmpty accepts.
            var generalSettings = settings.Where(r => string.IsNullOrEmpty(r.StoreId.ToString())).ToList();
            var storeSettings = settings.Where(r => r.StoreId == CurrentUser.StoreDefault).ToList();
            List<FranchiseSetting> newSettings = new List<FranchiseSetting>();
            // A general setting is kept only when the store has no setting with the same key, so
            // store values override franchise values. Example: general {Theme=A, Tax=5} and store
            // {Tax=7} give {Theme=A, Tax=7}.
            foreach (var item in generalSettings)
            {
                var storeSetting = storeSettings.Any(r => r.SettingKey == item.SettingKey);
                if (!storeSetting)
                {
                    newSettings.Add(item);
                }

            }
            // Store settings are appended after the surviving general ones. If the store has
            // duplicate keys, all of them are kept.
            newSettings.AddRange(storeSettings);
            return Ok(Response.OnSuccess(newSettings));
        }
        /// <summary>
        /// Get resource for current franchise
        /// </summary>
        /// <returns></returns>
        [Route("api/GetResource")]
        [HttpGet]
        public IHttpActionResult GetResource()
        {
            // There is no ToList, so the filtered query itself is passed to Response.OnSuccess.
            var Resource = Uow.Instance.RepoOf<FranchiseResource>().GetAll().Where(r => r.FranchiseId == CurrentUser.FranchiseId);
            return Ok(Response.OnSuccess(Resource));
        }

        /// <summary>
        /// This APi is used to save driver current location on DB
        /// </summary>
        /// <param name="location"></param>
        /// <returns></returns>
        [Route("api/SaveDriverLocation")]
        [HttpPost]
        public IHttpActionResult SaveDriverLocation(DriverLocation location)
        {
            try
            {
                // Looks up the stored location by the authenticated user's id, not by any driver
                // id in the posted body. This keeps at most one row per driver.
                var existingLocation = Uow.Instance.RepoOf<DriverLocation>().GetAll().Where(r => r.DriverId == CurrentUser.id).FirstOrDefault();
                if (existingLocation == null)
                {
                    // On a driver's first post a new row is added; later posts take the else
                    // branch.
                    Uow.Instance.RepoOf<DriverLocation>().Add(location, false);

                }
                else
                {
                    // The stored row's Id is copied onto the incoming object so that Update
                    // replaces that row instead of targeting a new key.
                    location.Id = existingLocation.Id;
                    Uow.Instance.RepoOf<DriverLocation>().Update(location, true);

                }
                // One commit covers both branches; a failure is caught and returned through
                // OnFailure.
                Uow.Instance.Commit();
                return Ok(Response.OnSuccess(location));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
        /// <summary>
        /// This APi Used to get driver saved lat long on DB
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>

        [Route("api/GetDriverLocation")]
        [HttpGet]
        public IHttpActionResult GetDriverLocation(string userid)
        {
            try
            {
                // Matching is plain string equality on DriverId's text form, so userid must be
                // written exactly as that value formats.
                var location = Uow.Instance.RepoOf<DriverLocation>().GetAll().Where(r => r.DriverId.ToString() == userid).FirstOrDefault();
                // When there is no row, an empty DriverLocation with default field values is
                // returned rather than a not-found response.
                if (location == null)
                {
                    location = new DriverLocation();
                    return Ok(location);
                }
                return Ok(location);
            }
            catch (Exception ex)
            {
                // Unlike the other actions, the exception message is returned as a bare string and
                // is not wrapped in Response.
                return Ok(ex.Message);
            }
        }
        /// <summary>
        /// This APi Saved FCM Token In DB
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        [Route("api/SaveFCmTokenDeviceInfo")]
        [HttpPost]
        public IHttpActionResult SaveFCmTokenDeviceInfo(FCMTokenDevice token)
        {
            try
            {
                // Devices are keyed by DeviceID, so each device has at most one token row, which
                // is either refreshed or created below.
                var existingToken = Uow.Instance.RepoOf<FCMTokenDevice>().Get(r => r.DeviceID.Equals(token.DeviceID)).FirstOrDefault();
                // An empty Guid is normalised to null, so "no store" is always stored as null. A
                // null StoreId stays null, because Nullable.Equals does not throw.
                token.StoreId = token.StoreId.Equals(new Guid()) ? token.StoreId = null : token.StoreId;


                // For a known device, the token, last-activity time, user, guest flag and store
                // are overwritten and CreatedDate is left as it was. Reassigning token makes the
                // response show the stored row.
                if (existingToken != null)
                {
                    existingToken.FCMToken = token.FCMToken;
                    existingToken.LastActivatedDate = DateTime.Now;
                    existingToken.UserId = token.UserId;
                    existingToken.IsGuest = token.IsGuest;
                    existingToken.StoreId = token.StoreId;
                    Uow.Instance.RepoOf<FCMTokenDevice>().Update(existingToken, false);
                    token = existingToken;
                }
                else
                {
                    // A new device gets both timestamps set to the same current local time.
                    token.CreatedDate = DateTime.Now;
                    token.LastActivatedDate = DateTime.Now;
                    Uow.Instance.RepoOf<FCMTokenDevice>().Add(token, false);

                }
                Uow.Instance.Commit();

                return Ok(Response.OnSuccess(token));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
        /// <summary>
        /// This API Used to get FCM token on User Id
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [Route("api/GetFCMToken")]
        [HttpGet]
        public IHttpActionResult GetFCMToken(string userId)
        {
            try
            {
                // new Guid throws on a malformed userId, or on a null one; the catch reports it
                // through OnFailure.
                List<FCMTokenDevice> FCMToken = Uow.Instance.RepoOf<FCMTokenDevice>().GetAll().Where(r => r.UserId.Equals(new Guid(userId))).ToList();
                // No match still counts as success and returns an empty list rather than a
                // not-found response.
                if (FCMToken.Count != 0)
                {
                    return Ok(Response.OnSuccess(FCMToken));
                }
                FCMToken = new List<FCMTokenDevice>();
                return Ok(Response.OnSuccess(FCMToken));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
        /// <summary>
        /// This API Get Driver Assigned Order
        /// </summary>
        /// <returns></returns>
        [Route("api/GetDriverOrders")]
        [HttpGet]
        public IHttpActionResult GetDriverOrders()
        {
            try
            {
                UserProfile CurrentDriver = CurrentUser;
                // The logged-in user is mapped to an Employee. Its PosNumber text is the value
                // that orders store in DriverID.
                var Employee = Uow.Instance.RepoOf<Employee>().GetAll().Where(S => S.UserId == CurrentDriver.id).FirstOrDefault();
                if (Employee != null)
                {
                    // int.Parse throws on a non-numeric PosNumber, for example "D12", and that
                    // ends in OnFailure.
                    int PosNumber = int.Parse(Employee.PosNumber);
                    // Keeps this driver's delivery checks that have a RouteTime and a status of 1
                    // or 3. Related media, items, address and customer are loaded eagerly, and the
                    // newest id comes first.
                    var Orders = Uow.Instance.RepoOf<Check>().Get()
                   .Where(u => u.DriverID == PosNumber)
                   .Where(S => S.StatusId == 1 || S.StatusId == 3)
                   .Where(s => s.RouteTime != null)
                   .Where(S => S.OrderTypeId == (int)OrderTypes.Delivery).Include(S => S.Medias).Include(x => x.Items).Include(x => x.Address).Include(x => x.Customer).OrderByDescending(S => S.id).ToList();

                    List<DriverOrderInfo> AcceptedOrders = new List<DriverOrderInfo>();
                    List<DriverOrderInfo> DeliveryOrders = new List<DriverOrderInfo>();
                    if (Orders != null)
                    {
                        foreach (var item in Orders)
                        {
                            DriverOrderInfo DriverOrder = new DriverOrderInfo(item);

                            // Status 1 goes to AcceptedOrders. Everything else, which the filter
                            // limits to status 3, goes to DeliveryOrders. Both lists keep the
                            // descending-id order.
                            if (item.StatusId == 1)
                            {
                                AcceptedOrders.Add(DriverOrder);
                                continue;
                            }
                            DeliveryOrders.Add(DriverOrder);

                        }
                        // Serialised as an object with two array properties, AcceptedOrders and
                        // DeliveryOrders.
                        var ListOfOrder =
               new
               {
                   AcceptedOrders,
                   DeliveryOrders
               };
                        return Ok(Response.OnSuccess(ListOfOrder));

                    }
                    return Ok(Response.OnNotFound("No Orders Found"));
                }
                // Reached when the user exists but has no Employee row, so there is no PosNumber
                // to match orders against.
                return Ok(Response.OnNotFound("User Found But Employee Key Not Found"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
        /// <summary>
        /// This API Get Order Details
        /// </summary>
        /// <param name="orderid"></param>
        /// <returns></returns>
        [Route("api/GetOrdersDetails")]
        [HttpGet]
        public IHttpActionResult GetOrdersDetails(int orderid)
        {
            try
            {
                // Loads the check with its card log, media, items, address and customer. Only the
                // first match is used below.
                var Orders = Uow.Instance.RepoOf<Check>().Get().Where(S => S.id == orderid)
                    .Include(s => s.CCLog)
                    .Include(S => S.Medias)
                    .Include(x => x.Items)
                    .Include(x => x.Address).Include(x => x.Customer).OrderByDescending(S => S.id).ToList();
                if (Orders.FirstOrDefault() != null)
                {

                    var item = Orders.FirstOrDefault();

                    // The check is first mapped to OrderViewModel, Medias is filled from the
                    // loaded check, and the result is then wrapped in DriverOrderVM for the driver
                    // app.
                    var OrderViewModel = new OrderViewModel(item);
                    OrderViewModel.Medias = item.Medias.ToList();

                    var SecOrder = new DriverOrderVM(OrderViewModel);
                    return Ok(Response.OnSuccess(SecOrder));

                }
                return Ok(Response.OnNotFound("No Orders Found"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
        /// <summary>
        /// This API Change Driver Order Status
        /// </summary>
        /// <param name="Orderid"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        [Route("api/ChangeOrderStatus")]
        [HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> ChangeOrderStatus(int Orderid, int status)
        {
            try
            {
                // Customer is loaded because the notifications below need order.Customer.id.
                var order = Uow.Instance.RepoOf<Check>().Get().Include(x => x.Address).Include(x => x.Customer).Where(S => S.id == Orderid).FirstOrDefault();

                if (order != null)
                {
                    // The status value is stored exactly as it was given.
                    order.StatusId = status;

                    Uow.Instance.RepoOf<Check>().Update(order, true);
                    // The commit runs before any notification is sent, so the new status stays
                    // saved even if sending fails. In that case the catch returns OnFailure
                    // although the change has already been made.
                    Uow.Instance.Commit();

                    // Only 2 (OrderPickUp) and 3 (OrderDelivered) send a notification; any other
                    // status is saved silently. A null Customer would throw here after the commit.
                    if (status == 2)
                    {
                        await FirebaseNotification.NotficationtoUser(Orderid, order.Customer.id.ToString(), FireBaseNotificationEnum.OrderPickUp, Franchise.brandname.ToLower());
                    }
                    if (status == 3)
                    {
                        await FirebaseNotification.NotficationtoUser(Orderid, order.Customer.id.ToString(), FireBaseNotificationEnum.OrderDelivered, Franchise.brandname.ToLower());
                    }
                    var OrderStatus = new
                    {
                        status = true
                    };
                    return Ok(Response.OnSuccess(OrderStatus));
                }

                // A missing order still comes back through OnSuccess, with status false, so
                // callers must check the flag.
                var notFoundStatus = new
                {
                    status = false
                };
                return Ok(Response.OnSuccess(notFoundStatus));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
        /// <summary>
        /// This API Used to upload driver image of customer on Drive
        /// </summary>
        /// <param name="saveImageView"></param>
        /// <returns></returns>
        [Route("api/SaveImagetoDrive")]
        [HttpPost]
        public IHttpActionResult SaveImagetoDrive(SaveImageViewModel saveImageView)
        {
            try
            {
                if (saveImageView != null)
                {
                    // The image is written to the app root's Content folder as <OrderId>.png. For
                    // example, OrderId 1052 gives Content/1052.png, and FileMode.Create overwrites
                    // an earlier image for that order.
                    string rootpath = HostingEnvironment.ApplicationPhysicalPath;

                    string imageid = saveImageView.OrderId.ToString();

                    string DirectoryPath = rootpath + "Content";

                    if (!(Directory.Exists(DirectoryPath)))
                    {
                        Directory.CreateDirectory(DirectoryPath);
                    }
                    FileStream fs = new FileStream(DirectoryPath + "/" + imageid + ".png", FileMode.Create, FileAccess.ReadWrite);

                    // A null ImageArray throws here and is reported through OnFailure.
                    fs.Write(saveImageView.ImageArray, 0, saveImageView.ImageArray.Length);
                    fs.Flush();
                    fs.Close();
                    fs.Dispose();

                    // The response echoes the whole view model, image bytes included.
                    return Ok(Response.OnSuccess(saveImageView));
                }
                return Ok(Response.OnFailure("Image Not Recevied try Again"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
        /// <summary>
        /// This API Used to get All Active Franchises
        /// </summary>
        /// <returns></returns>
        [Route("api/ActiveFranchises")]
        [HttpGet]
        public IHttpActionResult ActiveFranchises()
        {
            try
            {
                // ToList returns a list even when nothing matches, so no active franchises yields
                // an empty list through OnSuccess.
                var Franchise = Uow.Instance.RepoOf<BRASALIX.Models.Franchise>().GetAll().Where(s => s.Active == true).ToList();
                if (Franchise != null)
                {
                    return Ok(Response.OnSuccess(Franchise));
                }
                return Ok(Response.OnNotFound("No Franchises Found"));

            }
            catch (Exception ex)
            {

                return Ok(Response.OnFailure(ex.Message));
            }
        }
    }
}
