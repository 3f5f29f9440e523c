/*
 * Redirects the site root to the Swagger UI and renders a payment view from four request values.
 */
using System.Web.Mvc;

namespace BriveVex.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return Redirect("~/swagger/ui/index");
        }

        public ActionResult PaymentMethod(string PaymentType, string PaymentURL, string PublicKey,string PrivateKey)
        {
            // Any null or empty argument returns plain text No Page Found; otherwise all four
            // values reach the view through ViewBag.
            if (string.IsNullOrEmpty(PaymentType) || string.IsNullOrEmpty(PaymentURL) || string.IsNullOrEmpty(PublicKey) || string.IsNullOrEmpty(PrivateKey))
            {
                return Content("No Page Found");
            }

            ViewBag.PaymentType = PaymentType;
            ViewBag.PaymentURL = PaymentURL;
            ViewBag.PublicKey = PublicKey;
            ViewBag.PrivateKey = PrivateKey;

            return View();
        }
    }
}
