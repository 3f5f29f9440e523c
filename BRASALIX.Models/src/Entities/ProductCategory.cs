namespace BRASALIX.Models
{
    /// <summary>
    /// Category names found in Product.Categories (compared by name).
    /// </summary>
    public enum ProductCategory
    {
        ANY_PIZZA, BakeStyle, Beverage, CUSTOM_BUILD, CUSTOM_BUILD_COMBO, CalzoneMenu, Cheese, CheeseInTopping,
        CheeseRegular, CustomPizza, Cut, Fountain, GiftCard, HotDeals, MOVIERENTAL, MOVIERENTALEXTENSION, Meat,
        Meatnveggi, NON_PIZZA, PaidMovie, Salad, Sauce, SauceInTopping, Side, Soup, Specialty, Trim, Veggie,
        _eGiftCard, hotdipping
    }
}
