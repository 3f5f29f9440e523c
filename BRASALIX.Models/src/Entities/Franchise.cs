using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A brand; MasterStoreId is the store whose menu its stores inherit.
    /// </summary>
    public class Franchise
    {
        [Key]
        public Guid id { get; set; }
        public string brandname { get; set; }
        public string Url { get; set; }
        public bool Active { get; set; }
        public Guid? MasterStoreId { get; set; }
    }
}
