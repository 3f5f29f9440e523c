/*
 * Declares an empty generic interface open only to classes that implement IAddressData.
 */
namespace BRASALIX.Models
{
    public interface IAddressDataRepository<T> where T : class, IAddressData
    {
    }
}
