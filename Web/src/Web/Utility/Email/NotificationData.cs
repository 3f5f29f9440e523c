namespace Web.Utility.Email
{
    /// <summary>
    /// Message type of IEmailSender, which has no implementation; no member is read.
    /// </summary>
    public class NotificationData
    {
    }
}
