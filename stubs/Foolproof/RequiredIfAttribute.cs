// Stand-in for Foolproof's RequiredIf (not served by the package registry), validated on the server.
using System.ComponentModel.DataAnnotations;

namespace Foolproof
{
    /// <summary>
    /// Requires a non-blank value when the named property of the same object equals the given value.
    /// </summary>
    public class RequiredIfAttribute : ValidationAttribute
    {
        private readonly string _dependentProperty;
        private readonly object _dependentValue;

        public RequiredIfAttribute(string dependentProperty, object dependentValue)
        {
            _dependentProperty = dependentProperty;
            _dependentValue = dependentValue;
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var actual = validationContext.ObjectType.GetProperty(_dependentProperty).GetValue(validationContext.ObjectInstance);
            return Equals(actual, _dependentValue) && string.IsNullOrWhiteSpace(value?.ToString())
                ? new ValidationResult(FormatErrorMessage(validationContext.DisplayName))
                : ValidationResult.Success;
        }
    }
}
