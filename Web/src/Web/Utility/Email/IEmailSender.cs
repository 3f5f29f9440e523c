/*
 * Sends one notification or a batch of them with given credentials, optionally asynchronously.
 */
using System.Collections.Generic;
using System.Net;

namespace Web.Utility.Email
{
    public interface IEmailSender
    {
        void SendEmail(NotificationData email, NetworkCredential credential, bool Async = false);
        void SendEmails(List<NotificationData> emails, NetworkCredential credential, bool Async = false);
    }
}
