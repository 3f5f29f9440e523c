using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// The item builder's three tab sections and their titles for a franchise's product category.
    /// </summary>
    public class FranchiseTabs
    {
        [Key]
        public int Id { get; set; }
        public Guid FranchiseId { get; set; }
        public string Category { get; set; }
        public string Tab1 { get; set; }
        public string Tab1Title { get; set; }
        public string Tab2 { get; set; }
        public string Tab2Title { get; set; }
        public string Tab3 { get; set; }
        public string Tab3Title { get; set; }
    }
}
