using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A text resource of a franchise.
    /// </summary>
    public class FranchiseResource
    {
        [Key]
        public int Id { get; set; }
        public Guid FranchiseId { get; set; }
        public string ResourceKey { get; set; }
        public string ResourceValue { get; set; }
    }
}
