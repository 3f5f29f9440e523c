/*
 * Holds a single billing zip code as a settable string.
 */
namespace BRASALIX.Utility.Payment
{
    public  class billing
    {
        public  string zip { get; set; }
    }
}
