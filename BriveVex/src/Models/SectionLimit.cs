/*
 * Holds plain data with no logic: a category's minimum and maximum limits and dropdown flag, and
 * topping and beverage entries carrying PLU, name, image, quantity and calories.
 */
using System;
using System.Web;

namespace BriveVex.Models
{
    public class SectionLimit
    {
        public string Category { get; set; }
        public int MinLimit { get; set; }
        public int MaxLimit { get; set; }
        public bool ShowDropDown { get; set; }
    }
    public class Topping
    {

        public int Plu { get; set; }
        public string Name { get; set; }
        public string ImageUrl { get; set; }
        public ToppingInstruction Inst { get; set; }
        /// <summary>
        /// A topping carries calorie counts for both a single and a doubled portion, plus
        /// CalorieText for a ready label.
        /// </summary>
        public bool Double { get; set; }
        public int Qty { get; set; }
        public int Calorie { get; set; }
        public int DoubleCalorie { get; set; }
        public string CalorieText { get; set; }
    }

    public class Beverage
    {
        public int Plu { get; set; }
        public string Name { get; set; }
        public string ImageUrl { get; set; }
        public int Qty { get; set; }
        public int Calorie { get; set; }
    }
}
