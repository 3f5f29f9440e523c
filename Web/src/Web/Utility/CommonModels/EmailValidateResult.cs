namespace Web.Utility.CommonModels
{
    /// <summary>
    /// Result type of IEmailValidator, which has no implementation; no member is read.
    /// </summary>
    public class EmailValidateResult
    {
    }
}
