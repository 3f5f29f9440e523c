/*
 * How a filter group joins its child predicates: AND or OR.
 */
namespace BRASALIX.Models.Filter
{
    public enum LogicalOperations
    {
        AND = 0,
        OR = 1
    }
}
