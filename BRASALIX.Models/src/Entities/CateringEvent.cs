using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A kind of event a franchise caters for.
    /// </summary>
    public class CateringEvent
    {
        [Key]
        public int id { get; set; }
        public Guid FranchiseId { get; set; }
    }
}
