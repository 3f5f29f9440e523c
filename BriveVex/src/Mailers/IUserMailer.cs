/*
 * Declares the mail messages the app can build: account emails chosen by EmailTemplate, with an
 * optional user id, and order confirmations for a user.
 */
using BriveVex.Models;
using Mvc.Mailer;

namespace BriveVex.Mailers
{
    public enum EmailTemplate
    {
        AccountConfirmation,
        PasswordReset,
    }

    public interface IUserMailer
    {


        MvcMailMessage AccountEmail(EmailTemplate template, string userName, string email, string token);

        MvcMailMessage AccountEmail(EmailTemplate template, string userName, string email, string token, string userid);

        MvcMailMessage OrderConfirmation(OrderViewModel order, BRASALIX.Models.UserProfile user, bool IsMerch);
    }
}
