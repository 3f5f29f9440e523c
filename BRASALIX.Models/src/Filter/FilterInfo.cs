namespace BRASALIX.Models.Filter
{
    /// <summary>
    /// One field test: the property name, the comparison and the value as text.
    /// </summary>
    public class FilterInfo
    {
        public string Field { get; set; }

        public FilterOperations Operator { get; set; }

        public string Value { get; set; }
    }
}
