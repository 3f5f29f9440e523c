using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A setting of a franchise, or of one of its stores when StoreId is set.
    /// </summary>
    public class FranchiseSetting
    {
        [Key]
        public int Id { get; set; }
        public Guid FranchiseId { get; set; }
        public Guid? StoreId { get; set; }
        public string SettingKey { get; set; }
        public string SettingValue { get; set; }
    }
}
