using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// An action for a store's system to pick up, e.g. "GetNewOnlineOrders".
    /// </summary>
    public class ActionQueue
    {
        [Key]
        public int id { get; set; }
        public Guid StoreID { get; set; }
        public string Action { get; set; }
    }
}
