using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A dine-in table of a store: the number the guest enters and the short name sent with the order.
    /// </summary>
    public class StoreTable
    {
        [Key]
        public int Id { get; set; }
        public Guid StoreId { get; set; }
        public string TableNumber { get; set; }
        public string ShortName { get; set; }
    }
}
