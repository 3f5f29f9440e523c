namespace BRASALIX.Models
{
    /// <summary>
    /// An address-book record (address or phone); NotActive hides it from lists.
    /// </summary>
    public interface IAddressData
    {
        int id { get; set; }
        bool NotActive { get; set; }
    }
}
