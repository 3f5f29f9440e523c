/*
 * Holds three small enums: one-letter order categories, where a topping is placed on an item, and
 * payment types with explicit integer values.
 */
using System.Web;

namespace BriveVex.Models
{
    public enum OrderCategory { F, G, M };

    public enum ToppingInstruction
    {
        None = 0,
        Whole = 1,
        Left = 2,
        Right = 3,
    }

    public enum PaymentTypes
    {
        Cash=0,
        CreditCard = 1,
        GiftCard = 2,
        HostedPayment = 3,
        Heartland = 4,
        HeartlandGiftCard = 5,
        Clearent = 6

    };

}
