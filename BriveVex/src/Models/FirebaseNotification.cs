/*
 * Sends a push notification about an order to every device token registered for a user. The method
 * returns early when the user id or franchise name is empty, or when the user has no tokens.
 * Otherwise it picks a title from the resource strings and builds a message body for the
 * notification type. It then passes the title, message, tokens and franchise name to
 * Notifiy.SendAsync. Only the order-confirmation type loads the order itself; pickup and delivered
 * messages use just the order id.
 */
using BRASALIX.Models;
using BRASALIX.Models.EntityModel;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Web.Utility;

namespace BriveVex.Models
{
    public static class FirebaseNotification
    {

        public async static Task NotficationtoUser(long orderId, string UserId, FireBaseNotificationEnum notificationtype, string franchiseName)
        {
            if (string.IsNullOrEmpty(UserId) || string.IsNullOrEmpty(franchiseName))
            {
                return;
            }

            // UserId must be Guid text, because new Guid throws FormatException on any other
            // string. Every token stored for that user is collected.
            List<string> lstRegistrationIDs = Uow.Instance.RepoOf<FCMTokenDevice>().GetAll().Where(s => s.UserId == new Guid(UserId)).Select(s => s.FCMToken).ToList() ?? new List<string>();
            if (lstRegistrationIDs.Count == 0)
            {
                return;
            }

            string Title = string.Empty;
            string message = string.Empty;

            // The total comes from OrderViewModel. When payment media exist, the subtotal is the
            // first medium's amount plus service fee (0 when null) plus gratuity, so 20 + 1.50 + 3
            // gives 24.50. Without media, the subtotal is PLUSubTotalWithoutDelivery and the tip
            // stays 0.
            if (notificationtype == FireBaseNotificationEnum.OrderConfirmation)
            {
                Decimal total = 0;
                Decimal SubTotal = 0;
                Decimal ServeceFee = 0;
                Decimal Gratuity = 0;
                Check checkorder = Uow.Instance.RepoOf<Check>().GetAll().Include(x => x.Customer).Include(s => s.Medias).Include(S => S.OrderType).Include(S => S.Store).Where(S => S.id == orderId).FirstOrDefault();
                OrderViewModel Model = new OrderViewModel(checkorder);
                total = Model.Total;
                if (Model.Medias != null && Model.Medias.Count > 0)
                {
                    ServeceFee = Model.Medias.FirstOrDefault().ServiceFee ?? new decimal();
                    Gratuity = Model.Medias.FirstOrDefault().Gratuity;
                    SubTotal = (Model.Medias.FirstOrDefault().Amount + ServeceFee) + Model.Medias.FirstOrDefault().Gratuity;
                }
                else
                {
                    SubTotal = Model.PLUSubTotalWithoutDelivery;
                }

                Title = ResourceManager.Instance["Resource"]["NotificaionOrderConfirmation"];
                // The {0:C} format renders amounts as currency using the current culture of the
                // thread.
                message = string.Format(@"Order ID: {0}{1}", orderId, Environment.NewLine) +
                string.Format(@"Total: {0:C}{1}", total, Environment.NewLine) +
                string.Format(@"Subtotal: {0:C}{1}", SubTotal, Environment.NewLine) +
                string.Format(@"Tip Amount: {0:C}", Gratuity);
            }
            else if (notificationtype == FireBaseNotificationEnum.OrderPickUp)
            {
                Title = ResourceManager.Instance["Resource"]["NotificaionOrderPickup"];
                message = @"Driver has picked up your order!" + Environment.NewLine + string.Format(@"Order ID: {0}{1}", orderId, Environment.NewLine);
            }
            else if (notificationtype == FireBaseNotificationEnum.OrderDelivered)
            {
                Title = ResourceManager.Instance["Resource"]["NotificaionOrderDelivered"];
                message = @"Your order has been delivered!" + Environment.NewLine + string.Format(@"Order ID: {0}{1}", orderId, Environment.NewLine) + @"We hope you enjoy your purchase.";
            }


            // For a type other than the three handled above, Title and message are still empty
            // strings when this call runs.
            await BRASALIX.FBN.Notifiy.SendAsync(Title, message, null, null, lstRegistrationIDs, franchiseName);
        }
    }
}
