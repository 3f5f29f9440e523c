/*
 * Builds the site's outgoing mail messages with Mvc.Mailer. Most public methods first put data
 * into ViewBag or ViewData for a Razor view. Each then hands Populate a callback that sets the
 * sender, subject, view name and recipients on the MvcMailMessage it returns. View names go
 * through GetTemplate, which uses a brand-specific copy when one exists on disk and the shared
 * template otherwise; the constructor uses it for the layout too. Blind copies come from delimited
 * lists in app settings and store fields, and each entry is kept only if
 * CommonValidator.IsValidEmail accepts it.
 */
using BriveVex.Models;
using BRASALIX.Models;
using Mvc.Mailer;
using System;
using System.Configuration;
using System.Net.Mail;
using Web.Utility;

namespace BriveVex.Mailers
{
    /// <summary>
    /// Every mail method returns the message without sending it. ViewBag and ViewData values set
    /// before Populate are what the chosen view renders.
    /// </summary>
    public class UserMailer : MailerBase, IUserMailer
    {
        //This is for the From Address for all email.
        static int FromAddressCount = AppSettings.EmailAddressCount; //number of email addresses in your rotation
        /// <summary>
        /// Format string with a {0} slot for the rotation number. Every mail fills it through
        /// string.Format: the order and gift-card mails by rotation, the others with address 1.
        /// </summary>
        static string FromAddress =  AppSettings.FromAddress;  //get from new config         
        public UserMailer()
        {
            // The layout is resolved the same way as the views, so a brand folder holding
            // _Layout.cshtml replaces the shared layout for every mail.
            MasterName = GetTemplate("_Layout");
            ViewBag.Brand = AppSettings.BrandName;
        }

        /// <summary>
        /// Builds the mail named by the template from the given recipient, exposing the token and
        /// user name to the view. The view file is chosen by the enum member's name, so each
        /// template value needs a matching .cshtml.
        /// </summary>
        public virtual MvcMailMessage AccountEmail(EmailTemplate template, string userName, string email, string token)
        {
            ViewBag.Token = token;
            ViewBag.UserName = userName;
            return Populate(x =>
            {
                // Only PasswordReset and AccountConfirmation set a subject. Any other template
                // leaves it unset.
                if (template == EmailTemplate.PasswordReset)
                {
                    x.Subject = ResourceManager.Instance["Resource"]["PasswordResetEmailSubject"];
                }

                if (template == EmailTemplate.AccountConfirmation)
                {
                    x.Subject = ResourceManager.Instance["Resource"]["AccountConfirmationEmailSubject"];
                }

                x.ViewName = GetTemplate(template.ToString());
                var from = string.Format(FromAddress, "1");
                x.From = new MailAddress(from);

                // An address the validator rejects throws here instead of returning a message with
                // no To recipient.
                if (CommonValidator.IsValidEmail(email))
                {
                    x.To.Add(email);
                }
                else
                {
                    throw new Exception("Email Format not correct");
                }

                var email1 = ConfigurationManager.AppSettings["SupportEmailAddress"];
                if (email1 != null)
                {
                    var arrayOfEmail = email1.Split(';');
                    foreach (var emailIn in arrayOfEmail)
                    {
                        if (CommonValidator.IsValidEmail(emailIn))
                        {
                            x.Bcc.Add(emailIn);
                        }
                    }
                }

            });
        }

        /// <summary>
        /// Same as the four-argument overload, except it also puts the user id into ViewBag.UserId
        /// for links in the view that need it.
        /// </summary>
        public virtual MvcMailMessage AccountEmail(EmailTemplate template, string userName, string email, string token, string userid)
        {
            ViewBag.Token = token;
            ViewBag.UserName = userName;
            ViewBag.UserId = userid;
            return Populate(x =>
            {
                if (template == EmailTemplate.PasswordReset)
                {
                    x.Subject = ResourceManager.Instance["Resource"]["PasswordResetEmailSubject"];
                }

                if (template == EmailTemplate.AccountConfirmation)
                {
                    x.Subject = ResourceManager.Instance["Resource"]["AccountConfirmationEmailSubject"];
                }

                x.ViewName = GetTemplate(template.ToString());
                var from = string.Format(FromAddress, "1");
                x.From = new MailAddress(from);

                if (CommonValidator.IsValidEmail(email))
                {
                    x.To.Add(email);
                }
                else
                {
                    throw new Exception("Email Format not correct");
                }

                var email1 = ConfigurationManager.AppSettings["SupportEmailAddress"];
                if (email1 != null)
                {
                    var arrayOfEmail = email1.Split(';');
                    foreach (var emailIn in arrayOfEmail)
                    {
                        if (CommonValidator.IsValidEmail(emailIn))
                        {
                            x.Bcc.Add(emailIn);
                        }
                    }
                }

            });
        }

        /// <summary>
        /// Builds the order receipt. IsMerch swaps the OrderConfirmation view for
        /// MerchConfirmation, and the view can read ViewBag.IsGiftCard to tell gift-card orders
        /// apart.
        /// </summary>
        public virtual MvcMailMessage OrderConfirmation(OrderViewModel order, UserProfile user, bool IsMerch = false)
        {
            ViewData.Model = order;
            ViewBag.CurrentUser = user;
            ViewBag.IsGiftCard = false;

            // The flag is true when any item's product category matches the GiftCard enum name.
            // The loop stops at the first match, and items with no product or an empty category
            // are passed over.
            foreach (var item in order.Items)
            {
                if (item.Product != null && !string.IsNullOrEmpty(item.Product.Category))
                {
                    if (item.Product.Category == ProductCategory.GiftCard.ToString())

                    {
                        ViewBag.IsGiftCard = true;
                        break;
                    }
                }
            }

            return Populate(x =>
            {
                // Asks the SMTP server for a delivery status notice if delivery fails, and keeps
                // any options already set.
                x.DeliveryNotificationOptions |= DeliveryNotificationOptions.OnFailure;

                //Round rubin email from addresses as mentioned on top of the class when the config set to mulitple store
                //Find which Address we going to use to send email from
                long selectedfromaddress = (order.Order.id % FromAddressCount) + 1;
                // For example, with three addresses in rotation, order id 7 gives 7 % 3 + 1 = 2
                // and order id 9 gives 1. The same order therefore always goes out from the same
                // address.
                var from = string.Format(FromAddress, selectedfromaddress);
                x.From = new MailAddress(from);

                //Subject for the email. get this subject from Resource file
                x.Subject = string.Format(ResourceManager.Instance["Resource"]["OrderConfirmationEmailSubject"], order.Store.StoreNumber);
                x.ViewName = GetTemplate("OrderConfirmation");
                if (IsMerch)
                    x.ViewName = GetTemplate("MerchConfirmation");

                var email1 = ConfigurationManager.AppSettings["SupportEmailAddress"];
                if (email1 != null)
                {
                    var arrayOfEmail = email1.Split(';');
                    foreach (var email in arrayOfEmail)
                    {
                        if (CommonValidator.IsValidEmail(email))
                        {
                            x.Bcc.Add(email);
                        }
                    }
                }

                //Change for multiple CC emails for a restaurant

                email1 = order.Store.OrderCCEmails;

                if (!string.IsNullOrEmpty(email1))
                {
                    var arrayOfEmail = email1.Split(';');
                    foreach (var email in arrayOfEmail)
                    {
                        if (CommonValidator.IsValidEmail(email))
                        {
                            x.Bcc.Add(email);
                        }
                    }
                }

                // When an agent placed the order, the call-center list is blind-copied and the
                // agent becomes the only To recipient. The customer gets no copy on this path.
                if(order.Order.AgentId.HasValue)
                {
                    email1 = ConfigurationManager.AppSettings["CallCenterEmailAddress"];
                    if (email1 != null)
                    {
                        var arrayOfEmail = email1.Split(';');
                        foreach (var email in arrayOfEmail)
                        {
                            if (CommonValidator.IsValidEmail(email))
                            {
                                x.Bcc.Add(email);
                            }
                        }
                    }

                    // The agent's profile is loaded by id just to read its Email. If that address
                    // fails validation, the message has no To recipient and reaches only the blind
                    // copies.
                    var agent = Uow.Instance.RepoOf<UserProfile>().GetById(order.Order.AgentId.Value).Email;
                    if (CommonValidator.IsValidEmail(agent))
                    {
                        x.To.Add(agent);
                    }
                }
                else
                {
                    //Send consumer email
                    if (!user.EmailConfirmed.HasValue || (user.EmailConfirmed.Value || (order.Store.AlwaysSendOrderConfirmation.HasValue && order.Store.AlwaysSendOrderConfirmation.Value)))
                    {
                        x.To.Add(CommonValidator.RemoveGuidFromEmail(user.Email));
                    }
                }

            });
        }

        /// <summary>
        /// Builds the gift-card issue mail for an order. Recipients, sender rotation and subject
        /// work as in OrderConfirmation, and the gift card itself goes to the view as
        /// ViewBag.GiftCard.
        /// </summary>
        public virtual MvcMailMessage GCIssueEmail(OrderViewModel order, UserProfile user, BRASALIX.Models.GiftCards giftcard)
        {
            ViewData.Model = order;
            ViewBag.CurrentUser = user;
            ViewBag.GiftCard = giftcard;


            // Here ViewBag.IsGiftCard is assigned only when a gift-card item is found. No false
            // value is set beforehand.
            foreach (var item in order.Items)
            {
                if (item.Product != null && !string.IsNullOrEmpty(item.Product.Category))
                {
                    if (item.Product.Category == ProductCategory.GiftCard.ToString())

                    {
                        ViewBag.IsGiftCard = true;
                        break;
                    }
                }
            }

            return Populate(x =>
            {
                x.DeliveryNotificationOptions |= DeliveryNotificationOptions.OnFailure;

                long selectedfromaddress = (order.Order.id % FromAddressCount) + 1;
                var from = string.Format(FromAddress, selectedfromaddress);
                x.From = new MailAddress(from);

                //Subject for the email. get this subject from Resource file
                x.Subject = string.Format(ResourceManager.Instance["Resource"]["OrderConfirmationEmailSubject"], order.Store.StoreNumber);
                x.ViewName = GetTemplate("GCIssueEmail");

                var email1 = ConfigurationManager.AppSettings["SupportEmailAddress"];
                if (email1 != null)
                {
                    var arrayOfEmail = email1.Split(';');
                    foreach (var email in arrayOfEmail)
                    {
                        if (CommonValidator.IsValidEmail(email))
                        {
                            x.Bcc.Add(email);
                        }
                    }
                }

                //Change for multiple CC emails for a restaurant
                email1 = order.Store.OrderCCEmails;
                if (!string.IsNullOrEmpty(email1))
                {
                    var arrayOfEmail = email1.Split(';');
                    foreach (var email in arrayOfEmail)
                    {
                        if (CommonValidator.IsValidEmail(email))
                        {
                            x.Bcc.Add(email);
                        }
                    }
                }

                if (order.Order.AgentId.HasValue)
                {
                    email1 = ConfigurationManager.AppSettings["CallCenterEmailAddress"];
                    if (email1 != null)
                    {
                        var arrayOfEmail = email1.Split(';');
                        foreach (var email in arrayOfEmail)
                        {
                            if (CommonValidator.IsValidEmail(email))
                            {
                                x.Bcc.Add(email);
                            }
                        }
                    }

                    // As in OrderConfirmation, an agent order goes to the agent and the
                    // call-center list in place of the customer.
                    var agent = Uow.Instance.RepoOf<UserProfile>().GetById(order.Order.AgentId.Value).Email;
                    if (CommonValidator.IsValidEmail(agent))
                    {
                        x.To.Add(agent);
                    }
                }
                else
                {
                    //Send consumer email
                    if (!user.EmailConfirmed.HasValue || (user.EmailConfirmed.Value || (order.Store.AlwaysSendOrderConfirmation.HasValue && order.Store.AlwaysSendOrderConfirmation.Value)))
                    {
                        x.To.Add(CommonValidator.RemoveGuidFromEmail(user.Email));
                    }
                }

            });
        }

        /// <summary>
        /// Sends plain text given by the caller. The recipient list here is split on commas, not
        /// semicolons, and entries that fail validation are dropped without an error.
        /// </summary>
        public virtual MvcMailMessage ExceptionEmail(string email, string subject, string bodyText)
        {
            return Populate(x =>
            {
                x.From = new MailAddress(string.Format(FromAddress, "1"));
                // The view name is a single space, and the body is assigned directly from bodyText
                // below, not rendered from a template.
                x.ViewName = " ";
                var arrayOfEmail = email.Split(',');
                foreach (var emails in arrayOfEmail)
                {
                    if (CommonValidator.IsValidEmail(emails))
                    {
                        x.To.Add(emails);
                    }
                }

                x.Body = bodyText;
                x.Subject = subject;

              

                // Error mails are blind-copied to the developer list in DevSupportEmailAddress,
                // not to the SupportEmailAddress list.
                var email1 = ConfigurationManager.AppSettings["DevSupportEmailAddress"];
                if (email1 != null)
                {
                    var arrayOfEmail1 = email1.Split(';');
                    foreach (var email3 in arrayOfEmail1)
                    {
                        if (CommonValidator.IsValidEmail(email3))
                        {
                            x.Bcc.Add(email3);
                        }
                    }
                }

            });
        }

        /// <summary>
        /// Sends an employment application to the store. The applicant's address goes in Reply-To,
        /// so replies reach the applicant while From stays the site's first address.
        /// </summary>
        public virtual MvcMailMessage EmploymentConfirmation(EmploymentViewModel empVM, Store store)
        {
            ViewBag.Store = store;
            ViewData.Model = empVM;
            return Populate(x =>
            {
                x.DeliveryNotificationOptions |= DeliveryNotificationOptions.OnFailure;
                var from = string.Format(empVM.Email);
                x.From = new MailAddress(string.Format(FromAddress, "1"));
                // MailAddress parses the applicant's address and throws FormatException if it
                // cannot. That address is not passed through the validator first.
                x.ReplyToList.Add(new MailAddress(from));
                x.Subject = ResourceManager.Instance["Resource"]["EmploymentEmailSubject"] + " for store " + store.NickName;
                x.ViewName = GetTemplate("Employment");

                var email1 = ConfigurationManager.AppSettings["SupportEmailAddress"];
                if (email1 != null)
                {
                    var arrayOfEmail = email1.Split(';');
                    foreach (var email in arrayOfEmail)
                    {
                        if (CommonValidator.IsValidEmail(email))
                        {
                            x.Bcc.Add(email);
                        }
                    }
                }

                // With no store address set, the message has no To recipient and goes only to the
                // support blind copies.
                if (!string.IsNullOrEmpty(store.FV_RM_Email))
                {
                    x.To.Add(CommonValidator.RemoveGuidFromEmail(store.FV_RM_Email));
                }

            });
        }

        /// <summary>
        /// Sends a contact-form message. A non-empty subject argument overrides the resource
        /// subject, and a missing resource string becomes an empty subject.
        /// </summary>
        public virtual MvcMailMessage ContactConfirmation(ContactViewModel contactVM, string EmailTo, string subject = "")
        {
            ViewData.Model = contactVM;
            return Populate(x =>
            {
                x.DeliveryNotificationOptions |= DeliveryNotificationOptions.OnFailure;
                var from = string.Format(contactVM.email);
                x.From = new MailAddress(string.Format(FromAddress, "1"));
                x.ReplyToList.Add(new MailAddress(from));
                x.Subject = string.IsNullOrEmpty(subject) ? (ResourceManager.Instance["Resource"]["ContactUsEmailSubject"] ?? "") : subject;
                x.ViewName = GetTemplate("Contact");

                var email1 = ConfigurationManager.AppSettings["SupportEmailAddress"];
                if (email1 != null)
                {
                    var arrayOfEmail = email1.Split(';');
                    foreach (var email in arrayOfEmail)
                    {
                        if (CommonValidator.IsValidEmail(email))
                        {
                            x.Bcc.Add(email);
                        }
                    }
                }

                // EmailTo may hold several semicolon-separated addresses. Each is validated on its
                // own, so one bad entry does not block the rest.
                if (!string.IsNullOrEmpty(EmailTo))
                {
                    var arrayOfEmail = EmailTo.Split(';');
                    foreach (var email in arrayOfEmail)
                    {
                        if (CommonValidator.IsValidEmail(email))
                        {
                            x.To.Add(email);
                        }
                    }
                }

                // The check is on file, but the attachment is read from filePath, so a file must
                // already exist at that path when this runs.
                if (contactVM.file != null)
                {
                    var attachment = new Attachment(contactVM.filePath);
                    x.Attachments.Add(attachment);
                }

                // The selected store's address is added as it stands, without the validation or
                // GUID removal used elsewhere in this class.
                if (contactVM.SelectedStore != null && !string.IsNullOrEmpty(contactVM.SelectedStore.FV_RM_Email))
                {
                    x.To.Add(contactVM.SelectedStore.FV_RM_Email);
                }
            });
        }

        /// <summary>
        /// Sends a catering quote request. The event, its franchise and the store are loaded by id
        /// before Populate, and the Catering view reads them from ViewBag. The event's FranchiseId
        /// is what selects the franchise, so the event lookup must succeed first.
        /// </summary>
        public virtual MvcMailMessage CateringConfirmation(StoreCateringViewModel cateringVM)
        {
            var ce = Uow.Instance.RepoOf<CateringEvent>().GetById(cateringVM.CateringEventId);
            ViewBag.CateringEvent = ce;
            ViewBag.Franchise = Uow.Instance.RepoOf<Franchise>().GetById(ce.FranchiseId);
            ViewData.Model = cateringVM;
            var store = Uow.Instance.RepoOf<Store>().GetById(cateringVM.StoreId);
            ViewBag.Store = store;
            return Populate(x =>
            {
                x.DeliveryNotificationOptions |= DeliveryNotificationOptions.OnFailure;
                var from = string.Format(cateringVM.Email);
                x.From = new MailAddress(string.Format(FromAddress, "1"));
                x.ReplyToList.Add(new MailAddress(from));
                // The subject is a fixed literal here, not a resource string.
                x.Subject = "Catering Quote";
                x.ViewName = GetTemplate("Catering");

                if (!string.IsNullOrEmpty(store.FV_RM_Email))
                {
                    x.To.Add(store.FV_RM_Email);
                }

                var email1 = ConfigurationManager.AppSettings["SupportEmailAddress"];
                if (email1 != null)
                {
                    var arrayOfEmail = email1.Split(';');
                    foreach (var email in arrayOfEmail)
                    {
                        if (CommonValidator.IsValidEmail(email))
                        {
                            x.Bcc.Add(email);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns the view name Mvc.Mailer should render. Given template "Contact" and BrandName
        /// "Foo", it returns "Foo/Contact" when ~/Views/UserMailer/Foo/Contact.cshtml exists, and
        /// "Contact" otherwise.
        /// </summary>
        private string GetTemplate(string template)
        {
            // MapPath needs a current HTTP context, so the class, including its constructor,
            // depends on running inside a web request.
            var path = CurrentHttpContext.Server.MapPath("~/Views/UserMailer/" + AppSettings.BrandName + "/" + template + ".cshtml");
            if (System.IO.File.Exists(path))
                template = AppSettings.BrandName + "/" + template;

            return template;
        }
    }
}
