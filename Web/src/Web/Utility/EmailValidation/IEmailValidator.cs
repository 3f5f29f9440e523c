/*
 * Validates one email address against an endpoint using an API key, in both awaitable and blocking
 * forms.
 */
using System.Threading.Tasks;
using Web.Utility.CommonModels;
namespace Web.Utility.EmailValidation
{
    public interface IEmailValidator
    {
        Task<EmailValidateResult> SingleEmailValidationAsync(string endpoint, string apiKey, string email);
        EmailValidateResult SingleEmailValidation(string endpoint, string apiKey, string email);
    }
}
