using System.ComponentModel.DataAnnotations;

namespace BriveVex.ViewModels
{
    public class LoginViewModel
    {
        [Required]
        public string Email { get; set; }
        [Required]
        public string Password { get; set; }
        public bool RememberMe { get; set; }
    }

    public class RegisterViewModel
    {
        [Required, EmailAddress]
        public string Email { get; set; }
        [Required]
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    /// <summary>
    /// OldPassword is not required: a user without a password only sets the new one.
    /// </summary>
    public class ChangePasswordViewModel
    {
        public string OldPassword { get; set; }
        [Required]
        public string NewPassword { get; set; }
    }
}
