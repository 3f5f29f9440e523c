/*
 * Turns a check or an order view model into display data for a driver: customer name and phone,
 * address, amounts as text, a payment summary from the first payment media, and one name-and-price
 * line per cart item. DriverOrderInfo computes its total from the Check. DriverOrderVM reads its
 * totals from the OrderViewModel and writes a zero ServiceFee back into that model's first media.
 * The remaining classes are plain property holders.
 */
namespace BriveVex.Models
{
    using BRASALIX.Models;
    using BRASALIX.Utility;
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    public class DriverOrderInfo
    {
        public string CustomerName;
        public string CustomerPhoneNumber;
        public string OrderId;
        public decimal Amount;
        public string AddressName;

        public DriverOrderInfo(Check orderModel)
        {
            // Joined with a bare comma, as "First,Last".
            CustomerName = orderModel.Customer.FirstName + "," + orderModel.Customer.LastName;
            CustomerPhoneNumber = orderModel.Customer.Phone.FullPhoneNumber;
            OrderId = orderModel.id.ToString();
            Amount = GetTotalAmount(orderModel);
            AddressName = orderModel.Address.AddressWithPostalCodeAndCountry;
        }
        /// <summary>
        /// When payment media exist, the total is the first media's Amount plus its Gratuity and
        /// ServiceFee (a null fee counts as 0), and Order.Amount is ignored: 20 + 3 + null gives
        /// 23. Without media it is Order.Amount, or 0 when that is null.
        /// </summary>
        public decimal GetTotalAmount(Check Order)
        {
            decimal tip = decimal.Zero;
            if (Order.Medias != null && Order.Medias.Count() > 0)
            {
                CheckMedia checkMedia = Order.Medias.FirstOrDefault();
                tip = checkMedia.Gratuity;
            }
            decimal serviceFee = decimal.Zero;
            if (Order.Medias != null && Order.Medias.Count() > 0)
            {
                CheckMedia checkMedia = Order.Medias.FirstOrDefault();
                serviceFee = checkMedia.ServiceFee.HasValue ? checkMedia.ServiceFee.Value : decimal.Zero;
            }
            decimal amount = Order.Amount.HasValue ? Order.Amount.Value : decimal.Zero;
            if (Order.Medias != null && Order.Medias.Count() > 0)
            {
                CheckMedia checkMedia = Order.Medias.FirstOrDefault();
                amount = checkMedia.Amount + tip + serviceFee;
            }
            return amount;
        }
    }
    public class DriverOrderVM
    {
        public string MediaType;
        public string FourCardNo;
        public string OrderAmount;
        public string TipAmount;
        public string SubTotal;
        public string BalanceDue;
        public string PaymentType;
        public string OrderType;
        public string CustomerName;
        public string CustomerPhoneNumber;
        public string OrderId;
        public string Amount;
        public string AddressName;
        public string CustomerAddress;
        public AddressGeoData ToLocation;
        public string UserId;
        public bool IsDeliveryOrder;
        public decimal ItemTotal;
        public double DeliverFee;

        public Store Store;
        public OrderViewModel Orders;
        public ObservableCollection<OrderItemsVM> ListofName;
         
        /// <summary>
        /// Reads Order.Customer with its Phone and Address, and ToAddress, without null checks, so
        /// all of them must be present.
        /// </summary>
        public DriverOrderVM(OrderViewModel orderViewModel)
        {
            Orders = orderViewModel;
            CustomerName = orderViewModel.Order.Customer.FirstName + "," + Orders.Order.Customer.LastName;
            UserId = orderViewModel.Order.CustomerId.ToString();
            CustomerPhoneNumber = orderViewModel.Order.Customer.Phone.FullPhoneNumber;
            OrderId = orderViewModel.Order.id.ToString();
            Amount = orderViewModel.Total.ToString();
            OrderType = orderViewModel.OrderType.LongName;
            Store = orderViewModel.Store;
            // The order total minus the tip.
            ItemTotal = orderViewModel.Total - orderViewModel.Gratuity;
            AddressName = orderViewModel.ToAddress.AddressWithPostalCodeAndCountry;
            ToLocation = orderViewModel.ToAddress.Location;
            CustomerAddress = orderViewModel.Order.Customer.Address.FullAddress.ToString();
            if (orderViewModel.Items.Where(s => s.Plu == 814).FirstOrDefault() != null)
            {
                IsDeliveryOrder = true;
                DeliverFee = Convert.ToDouble(orderViewModel.Items.Where(s => s.Plu == 814).FirstOrDefault()?.SoldPrice);

            }
            ListofName = new ObservableCollection<OrderItemsVM>();
            if (orderViewModel.Medias != null && orderViewModel.Medias.Any())
            {
                // Shows the media type name with the last four characters of the account number,
                // e.g. "Visa: (****1234)"; any media is labelled "Credit Card".
                MediaType = orderViewModel.Medias.FirstOrDefault().MediaType.Name + ": (****" + orderViewModel.Medias.FirstOrDefault().AcctLastFourDigit.Substring(orderViewModel.Medias.FirstOrDefault().AcctLastFourDigit.Length - 4) + ")";
                PaymentType = "Credit Card";
                // Writes 0 into the shared media so the sums below are not null; a null ServiceFee
                // would make them null and their text empty.
                if (!orderViewModel.Medias.FirstOrDefault().ServiceFee.HasValue)
                {
                    orderViewModel.Medias.FirstOrDefault().ServiceFee = decimal.Zero;
                }
                // OrderAmount leaves out the tip and SubTotal includes it: Amount 20.00, fee 1.50
                // and tip 3.00 give "21.50" and "24.50".
                OrderAmount = ((orderViewModel.Medias.FirstOrDefault().Amount) + (orderViewModel.Medias.FirstOrDefault().ServiceFee)).ToString();
                TipAmount = orderViewModel.Medias.FirstOrDefault().Gratuity.ToString();
                SubTotal = ((orderViewModel.Medias.FirstOrDefault().Amount + orderViewModel.Medias.FirstOrDefault().ServiceFee) + orderViewModel.Medias.FirstOrDefault().Gratuity).ToString();
            }
            else
            {
                // With no media the order counts as cash, and all amounts are "0".
                PaymentType = "Cash";
                OrderAmount = "0";
                TipAmount = "0";
                SubTotal = "0";
            }
            foreach (CartItem item in Orders.Items)
            {
                string Name = string.Empty;
                OrderItemsVM order = new OrderItemsVM();
                // A non-empty modifier other than "0" replaces the item name, and the line reads
                // quantity then name, e.g. "2 Cola".
                if (string.IsNullOrEmpty(item.Modifier) || item.Modifier == "0") { Name = item.Name; } else { Name = item.Modifier; }
                order.Name = $"{item.Qty} {Name}";
                order.Price = (double)item.SoldPrice.Value;
                ListofName.Add(order);
            }
        }

    }

    public class OrderItemsVM
    {
        public string Image { get; set; }
        public bool IsImageVisible { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// DriverOrderVM never sets this; it puts the quantity into Name instead.
        /// </summary>
        public int Qty { get; set; }
        public double Price { get; set; }
    }

    public class CheckOutVM
    {
        public object PaymentTypes { get; set; }
        public object CardExpMM { get; set; }
        public object CardExpYY { get; set; }
        public bool AllowTIp { get; set; }
    }

    public class PaymentToken
    {
        public string PublicToken { get; set; }
        public string HeartLandToken { get; set; }
        public string Error { get; set; }
    }

    public class CheckBoxListItem
    {
        public string ID { get; set; }
        public string Display { get; set; }
        public bool IsChecked { get; set; }

    }
}
