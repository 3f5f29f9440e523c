/*
 * Builds a LINQ predicate from a tree of search nodes and applies it to an IQueryable. Unlike a
 * pure group, each node carries its own Field, Operator and Value test as well as optional child
 * nodes. ToExpression starts from the node's own test and folds each child's result into it using
 * the node's Logic and LinqKit And/Or. Property names match case-insensitively. FilterIQueryable
 * wraps the query with AsExpandable and falls back to a match-all predicate when no test could be
 * built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using LinqKit;

namespace BRASALIX.Models.Filter
{
    public class SearchFilter
    {
        /// <summary>
        /// Required on every node, group nodes included, because ToExpression always calls
        /// ItemToExpression, which passes it to GetProperty, and GetProperty throws
        /// ArgumentNullException on a null name.
        /// </summary>
        public string Field { get; set; }

        public FilterOperations Operator { get; set; }

        /// <summary>
        /// Parsed to the property's type in ItemToExpression; it stays a string for types without a
        /// parse branch.
        /// </summary>
        public string Value { get; set; }
      
        /// <summary>
        /// Children are combined with Logic into this node's own test; null or empty means the node
        /// is a leaf.
        /// </summary>
        public List<SearchFilter> Filters { get; set; }

        /// <summary>
        /// Applies only among this node's own test and its children, not to how this node joins its
        /// parent.
        /// </summary>
        public LogicalOperations Logic { get; set; }


        private Expression<Func<T, bool>> ItemToExpression<T>()
        {
            // IgnoreCase lets "plu" match a property named Plu; if two public properties differ
            // only by case, GetProperty throws AmbiguousMatchException. A name not found gives
            // null, so this node's own test is skipped.
            var propInfo = typeof(T).GetProperty(this.Field, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
            if (propInfo == null) 
                return null;

            string propertyName = this.Field;
            if (propertyName.Contains("."))
                throw new NotSupportedException("Only direct members are supported for PropertyPath of FilterDescriptor.");

            PropertyInfo prop = typeof(T).GetProperty(propertyName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
            if (prop == null)
                throw new InvalidOperationException(String.Format("Entity of type '{0}' does not have a property named '{1}'.", typeof(T).Name, propertyName));

            Type targetType = prop.PropertyType;
            ParameterExpression p = Expression.Parameter(typeof(T), "o");
            Expression memberAccess = Expression.Property(p, prop);

            // Conversion and operator rules match KendoFilter.ItemToExpression: typed nullable
            // constants, culture-dependent parsing that throws on malformed text, and ignore-case
            // only for StartsWith and EndsWith.
            var val = Expression.Constant(Value);
            if (targetType == typeof(Guid) || targetType == typeof(Guid?))
                val = Expression.Constant(Guid.Parse(Value), targetType);
            else if (targetType == typeof(DateTime) || targetType == typeof(DateTime?))
                val = Expression.Constant(DateTime.Parse(Value), targetType);
            else if (targetType == typeof(int) || targetType == typeof(int?))
                val = Expression.Constant(int.Parse(Value), targetType);
            else if (targetType == typeof(decimal) || targetType == typeof(decimal?))
                val = Expression.Constant(decimal.Parse(Value), targetType);
            else if (targetType == typeof(long) || targetType == typeof(long?))
                val = Expression.Constant(long.Parse(Value), targetType);
            else if (targetType == typeof(bool) || targetType == typeof(bool?))
                val = Expression.Constant(bool.Parse(Value), targetType);
            else if (targetType == typeof(TimeSpan) || targetType == typeof(TimeSpan?))
                val = Expression.Constant(TimeSpan.Parse(Value), targetType);


            var val2 = Expression.Constant(StringComparison.OrdinalIgnoreCase);


            Expression selectedTypeExpression;


            switch (this.Operator)
            {
                case FilterOperations.Eq:
                    selectedTypeExpression = Expression.Equal(memberAccess, val);
                    break;

                case FilterOperations.Neq:
                    selectedTypeExpression = Expression.NotEqual(memberAccess, val);
                    break;

                case FilterOperations.Contains:
                    selectedTypeExpression = Expression.Call(memberAccess, typeof(string).GetMethod("Contains", new[] { typeof(string) }), val);
                    break;

                case FilterOperations.DoesNotContain:
                    selectedTypeExpression = Expression.Not(Expression.Call(memberAccess, typeof(string).GetMethod("Contains", new[] { typeof(string) }), val));
                    break;

                case FilterOperations.StartsWith:
                    selectedTypeExpression = Expression.Call(memberAccess, typeof(string).GetMethod("StartsWith", new[] { typeof(string), typeof(StringComparison) }), val, val2);
                    break;

                case FilterOperations.EndsWith:
                    selectedTypeExpression = Expression.Call(memberAccess, typeof(string).GetMethod("EndsWith", new[] { typeof(string), typeof(StringComparison) }), val, val2);
                    break;

                case FilterOperations.Gt:
                    selectedTypeExpression = Expression.GreaterThan(memberAccess, val);
                    break;
                case FilterOperations.Gte:
                    selectedTypeExpression = Expression.GreaterThanOrEqual(memberAccess, val);
                    break;
                case FilterOperations.Lt:
                    selectedTypeExpression = Expression.LessThan(memberAccess, val);
                    break;
                case FilterOperations.Lte:
                    selectedTypeExpression = Expression.LessThanOrEqual(memberAccess, val);
                    break;
                default:
                    throw new NotSupportedException(String.Format("Filter operator '{0}' is not supported yet.", this.Operator.ToString()));
            }
            return Expression.Lambda<Func<T, bool>>(selectedTypeExpression, p);
        }

        public Expression<Func<T, bool>> ToExpression<T>()
        {
            // The node's own test comes first, so with Logic AND and children B, C the result is
            // (own && B) && C.
            var func = ItemToExpression<T>();
            if (this.Filters == null || !this.Filters.Any())
                return func;

            foreach (SearchFilter filter in this.Filters)
            {
                Expression<Func<T, bool>> temp;

                // A child with a non-empty list recurses and so includes its own test; a child
                // with a null or empty list contributes only its own test.
                if (filter.Filters != null && filter.Filters.Any())
                    temp = filter.ToExpression<T>();
                else
                    temp = filter.ItemToExpression<T>();


                // Null child results, from unknown field names, are skipped rather than combined.
                if (temp != null)
                {
                    // A node whose own field is not found starts from its first child.
                    if (func == null)
                        func = temp;
                    else if (this.Logic == LogicalOperations.OR)
                        func = func.Or(temp);
                    else
                        func = func.And(temp);
                }
            }
            // Null only when neither this node nor any child produced a test.
            return func;
        }

        /// <summary>
        /// Filter a IQueryable
        /// </summary>
        /// <param name="inputQuery">the query to filter</param>
        public IQueryable<T> FilterIQueryable<T>(IQueryable<T> inputQuery)
            where T : class
        {
            // Unlike KendoFilter, Where is always applied, even without children; a null predicate
            // becomes o => true so every row passes.
            return inputQuery.AsExpandable().Where(this.ToExpression<T>() ?? (o => true));
        }
    }
}
