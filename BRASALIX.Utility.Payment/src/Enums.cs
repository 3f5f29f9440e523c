namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// Failure, the default, is what a reply that never reached approval keeps; Error marks a call that threw.
    /// </summary>
    public enum ResponseStatus
    {
        Failure,
        Approved,
        Error
    }

    /// <summary>
    /// Values are MediaType ids (CheckMedia.MediaId). The underscore names alias the brands for the
    /// saved-card icons. Enum.ToString picks among equal values by binary search, so each alias is
    /// placed where the plain name stays the one printed (it is stored and parsed as CardTypesFirstDigit).
    /// </summary>
    public enum CardTypes
    {
        GiftCard = 2,
        _Amex = 3,
        Amex = 3,
        Diner = 4,
        _DinersClub = 4,
        Discover = 5,
        _Discover = 5,
        _MasterCard = 6,
        MasterCard = 6,
        Visa = 7,
        _Visa = 7
    }

    /// <summary>
    /// Leading card-number digit of each brand, looked up by CardTypes name.
    /// </summary>
    public enum CardTypesFirstDigit
    {
        Amex = 3,
        Diner = 3,
        Visa = 4,
        MasterCard = 5,
        Discover = 6
    }

    /// <summary>
    /// Transaction types of the hosted REST gateway, sent by name.
    /// </summary>
    public enum TranType
    {
        auth,
        sale,
        refund
    }
}
