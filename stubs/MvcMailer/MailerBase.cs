// Stand-in for MvcMailer (Mvc.Mailer, not served by the package registry): mail bodies rendered from Razor
// views through MVC's view engines, sent with SmtpClient as Web.config's mailSettings say.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Configuration;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Mvc.Mailer
{
    /// <summary>
    /// Base of the mailers; ViewBag and ViewData come from ControllerBase. Views are looked up under
    /// Views/&lt;mailer class name&gt;/, with MasterName as layout.
    /// </summary>
    public class MailerBase : ControllerBase
    {
        public string MasterName { get; set; }

        public HttpContextBase CurrentHttpContext => new HttpContextWrapper(HttpContext.Current);

        /// <summary>
        /// Lets the action fill a new message, then renders its ViewName, when not blank, into an HTML body.
        /// </summary>
        public virtual MvcMailMessage Populate(Action<MvcMailMessage> action)
        {
            var message = new MvcMailMessage();
            action(message);
            if (!string.IsNullOrWhiteSpace(message.ViewName))
            {
                message.Body = Render(message.ViewName);
                message.IsBodyHtml = true;
            }
            return message;
        }

        private string Render(string viewName)
        {
            var routeData = RouteTable.Routes.GetRouteData(CurrentHttpContext) ?? new RouteData();
            routeData.Values["controller"] = GetType().Name;
            var context = new ControllerContext(CurrentHttpContext, routeData, this);
            var found = ViewEngines.Engines.FindView(context, viewName, MasterName);
            if (found.View == null)
                throw new InvalidOperationException("Mail view " + viewName + " not found in " + string.Join(", ", found.SearchedLocations));
            using (var writer = new StringWriter())
            {
                found.View.Render(new ViewContext(context, found.View, ViewData, TempData, writer), writer);
                found.ViewEngine.ReleaseView(context, found.View);
                return writer.ToString();
            }
        }

        protected override void ExecuteCore()
        {
        }
    }

    public class MvcMailMessage : MailMessage
    {
        public string ViewName { get; set; }

        /// <summary>
        /// Sends with a new SmtpClient set from Web.config's mailSettings, which Mono's SmtpClient does not read
        /// itself; a relative pickup directory is taken from the application root. Runs on the calling thread: under
        /// Mono an awaiting caller would otherwise go on without its HttpContext.
        /// </summary>
        public virtual Task SendAsync()
        {
            var send = new Task(() =>
            {
                var settings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                using (var client = new SmtpClient(settings.Network.Host, settings.Network.Port) { DeliveryMethod = settings.DeliveryMethod, EnableSsl = settings.Network.EnableSsl })
                {
                    if (settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                        client.PickupDirectoryLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings.SpecifiedPickupDirectory.PickupDirectoryLocation);
                    if (!string.IsNullOrEmpty(settings.Network.UserName))
                        client.Credentials = new NetworkCredential(settings.Network.UserName, settings.Network.Password);
                    client.Send(this);
                }
            });
            send.RunSynchronously();
            return send;
        }
    }
}
