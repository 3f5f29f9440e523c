/*
 * Comparison operators a filter applies to one property, each translated into an expression.
 */
namespace BRASALIX.Models.Filter
{
    public enum FilterOperations
    {
        Eq = 0,
        Neq = 1,
        Gt = 2,
        Gte = 3,
        Lt = 4,
        Lte = 5,
        StartsWith = 6,
        EndsWith = 7,
        Contains = 8,
        DoesNotContain = 9
    }
}
