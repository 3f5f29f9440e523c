using System;

namespace BRASALIX.Models
{
    /// <summary>
    /// A store's record that is active from active_on until deactived_on (open-ended when null).
    /// </summary>
    public interface IStoreData
    {
        Guid storeId { get; set; }
        DateTime active_on { get; set; }
        DateTime? deactived_on { get; set; }
        DateTime created_on { get; set; }
    }
}
