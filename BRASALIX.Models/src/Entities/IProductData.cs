namespace BRASALIX.Models
{
    /// <summary>
    /// A record keyed within its store by PLU.
    /// </summary>
    public interface IProductData
    {
        int plu { get; set; }
    }
}
