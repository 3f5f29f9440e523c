using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// Calorie counts of a franchise for the products whose PosUPC appears in PosUPC. CalorieTag holds
    /// '~'-separated entries "category|sub-category|size|calories|double calories".
    /// </summary>
    public class ProductCalorie
    {
        [Key]
        public int Id { get; set; }
        public Guid FranchiseId { get; set; }
        public string PosUPC { get; set; }
        public string CalorieTag { get; set; }
    }
}
