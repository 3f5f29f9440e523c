/*
 * Maps a store's menu item row and turns the pipe-delimited tags column into typed lists through
 * not-mapped properties. Every list property calls Tag, which parses tags once into the _tags
 * dictionary and serves later reads from it. Assigning tags does not clear that cache, so code
 * that changes tags must call UpdateTags before reading the lists again, or it gets the old
 * values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace BRASALIX.Models
{
    /// <summary>
    /// A store's menu item. tags holds the list-valued attributes as "Name:v1,v2|Name:v1,...",
    /// Categories first, e.g. "Categories:Pizza,SP|SubPlus:101,102|PriceLevel:Meat=2|UpSell:1,5".
    /// A list whose name is absent is null (Categories is then empty).
    /// </summary>
    public class Product : IStoreData, IProductData
    {
        /// <summary>
        /// Parsed tags, name to values; null until the first Tag call and again after UpdateTags.
        /// </summary>
        private Dictionary<string, string[]> _tags;

        [Key]
        public int id { get; set; }
        public Guid storeId { get; set; }
        public int plu { get; set; }
        public DateTime active_on { get; set; }
        public DateTime? deactived_on { get; set; }
        public DateTime created_on { get; set; }
        public bool active { get; set; }
        public bool online_active { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string online_description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public string prodType { get; set; }
        public string Size { get; set; }
        public string prodimg { get; set; }
        public string ImageUrl { get; set; }
        public string PosUPC { get; set; }
        public string prodModPLU { get; set; }
        public string SectionLimit { get; set; }
        public string NoAddToCartText { get; set; }
        public string tags { get; set; }
        public int online_sort { get; set; }
        public int? BottleDepositPlu { get; set; }
        public int FreeToppings { get; set; }
        public int SubItemPriceLevel { get; set; }
        public int SidesLimit { get; set; }
        public int SPOffset { get; set; }
        public bool HideName { get; set; }
        public bool HideDescription { get; set; }
        public bool NoAddToCart { get; set; }
        public bool nobuilder { get; set; }
        public bool ShowQty { get; set; }

        /// <summary>
        /// Never null: an absent Categories entry gives an empty array, which UpdateTags relies on
        /// for its Length check.
        /// </summary>
        [NotMapped]
        public string[] Categories { get { return Tag("Categories") ?? new string[0]; } }
        [NotMapped]
        public List<string> DefaultPlus { get { return Tag("DefaultPlus")?.ToList(); } }
        /// <summary>
        /// Each value goes through int.Parse, so a non-numeric entry such as
        /// "OnlineDefaulPlus:12,x" throws FormatException on read.
        /// </summary>
        [NotMapped]
        public List<int> OnlineDefaulPlus { get { return Tag("OnlineDefaulPlus")?.Select(int.Parse).ToList(); } }
        [NotMapped]
        public List<int> SubPlus { get { return Tag("SubPlus")?.Select(int.Parse).ToList(); } }
        [NotMapped]
        public List<string> HideToppings { get { return Tag("HideToppings")?.ToList(); } }
        [NotMapped]
        public List<string> NoShowTabItems { get { return Tag("NoShowTabItems")?.ToList(); } }
        [NotMapped]
        public List<string> OnlyForList { get { return Tag("OnlyForList")?.ToList(); } }
        /// <summary>Category to price level, e.g. "PriceLevel:Meat=2,Veggie=3".</summary>
        [NotMapped]
        public Dictionary<string, int> PriceLevel { get { return Tag("PriceLevel")?.Select(v => v.Split('=')).ToDictionary(v => v[0], v => int.Parse(v[1])); } }
        /// <summary>Up-sell group and sort order, e.g. "UpSell:1,5".</summary>
        [NotMapped]
        public string[] UpSell { get { return Tag("UpSell"); } }

        /// <summary>
        /// Parses tags again and, when Category is empty, sets it to the first of Categories.
        /// </summary>
        public void UpdateTags()
        {
            // The cache is cleared first so the Categories read below parses the current tags.
            _tags = null;
            if (string.IsNullOrEmpty(Category) && Categories.Length > 0)
                Category = Categories[0];
        }

        /// <summary>
        /// Trace for "Categories:Pizza,SP|SubPlus:101, 102|Promo": splitting on '|' gives three
        /// entries, and each splits on its first ':' only, so a value may contain ':'. "SubPlus"
        /// maps to ["101","102"] after trimming, and "Promo", having no ':', maps to an empty
        /// array. Repeated names keep the first entry, and lookup is case-sensitive.
        /// </summary>
        private string[] Tag(string name)
        {
            if (_tags == null)
                _tags = (tags ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Split(new[] { ':' }, 2))
                    .GroupBy(t => t[0].Trim())
                    .ToDictionary(g => g.Key, g => g.First().Length < 2 ? new string[0] :
                        g.First()[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToArray());
            string[] values;
            // A name absent from tags yields null, which the list properties pass on through ?.
            return _tags.TryGetValue(name, out values) ? values : null;
        }
    }
}
