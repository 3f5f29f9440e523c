/*
 * Defines three order-stage values: confirmation, pick-up and delivery.
 */
namespace BriveVex.Models
{
    public enum FireBaseNotificationEnum
    {
        OrderConfirmation,
        OrderPickUp,
        OrderDelivered,
    }
}
