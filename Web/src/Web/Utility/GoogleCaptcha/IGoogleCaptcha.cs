/*
 * Defines an asynchronous contract for checking a captcha token.
 */
using System.Threading.Tasks;

namespace Web.Utility.GoogleCaptcha
{
    public interface IGoogleCaptcha
    {
        /// <summary>
        /// The secret key and endpoint are supplied with each call.
        /// </summary>
        Task<bool> ValidateToken(string token, string secretKey, string endPointUrl);
    }
}
