namespace BRASALIX.Models
{
    /// <summary>
    /// Well-known OrderType ids.
    /// </summary>
    public enum OrderTypes
    {
        Delivery = 1
    }
}
