/*
 * Store-scoped entity holding one GroupNumber with the activation and creation dates of
 * IStoreData; unlike the product records it carries no PLU.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A report group of a store.
    /// </summary>
    public class ReportGroup : IStoreData
    {
        [Key]
        public int id { get; set; }
        public Guid storeId { get; set; }
        public DateTime active_on { get; set; }
        public DateTime? deactived_on { get; set; }
        public DateTime created_on { get; set; }
        public int GroupNumber { get; set; }
    }
}
