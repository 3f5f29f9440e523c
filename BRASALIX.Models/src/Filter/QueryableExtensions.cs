using System.Linq;
using System.Linq.Expressions;

namespace BRASALIX.Models.Filter
{
    /// <summary>
    /// Orders a query by a property given by name, as a sort request names it.
    /// </summary>
    public static class QueryableExtensions
    {
        public static IQueryable<T> OrderByProperty<T>(this IQueryable<T> source, string propertyName)
        {
            return OrderBy(source, propertyName, "OrderBy");
        }

        public static IQueryable<T> OrderByDescProperty<T>(this IQueryable<T> source, string propertyName)
        {
            return OrderBy(source, propertyName, "OrderByDescending");
        }

        /// <summary>
        /// Orders, within the order already given, by a property given by name.
        /// </summary>
        public static IQueryable<T> ThenByProperty<T>(this IQueryable<T> source, string propertyName, bool descending)
        {
            return OrderBy(source, propertyName, descending ? "ThenByDescending" : "ThenBy");
        }

        private static IQueryable<T> OrderBy<T>(IQueryable<T> source, string propertyName, string method)
        {
            var parameter = Expression.Parameter(typeof(T), "o");
            var property = Expression.PropertyOrField(parameter, propertyName);
            var call = Expression.Call(typeof(Queryable), method, new[] { typeof(T), property.Type },
                source.Expression, Expression.Quote(Expression.Lambda(property, parameter)));
            return source.Provider.CreateQuery<T>(call);
        }
    }
}
