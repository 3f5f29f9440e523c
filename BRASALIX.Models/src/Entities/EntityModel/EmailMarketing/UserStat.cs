using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models.EntityModel.EmailMarketing
{
    /// <summary>
    /// A user's order totals with and without promotions. Carried in the cart's XML, so it stays a
    /// plain class without navigations.
    /// </summary>
    public class UserStat
    {
        [Key]
        public int id { get; set; }
        public decimal? DollarsWithPromo { get; set; }
        public decimal? DollarsWithoutPromo { get; set; }
        public byte? OrdersWithPromo { get; set; }
        public byte? OrdersWithoutPromo { get; set; }
        public decimal? AverageDollarsWithPromo { get; set; }
        public decimal? AverageDollarsWithoutPromo { get; set; }
    }
}
