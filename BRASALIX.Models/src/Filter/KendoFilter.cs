/*
 * Turns a tree of filter descriptors into one LINQ predicate and applies it to an IQueryable. Leaf
 * nodes use the inherited Field, Operator and Value. For each leaf, ItemToExpression finds the
 * named property on T by reflection, parses the text value to that property's type and builds one
 * comparison lambda. ToExpression walks the Filters list, building leaves or recursing into
 * groups, and folds the results with LinqKit And/Or according to Logic. FilterIQueryable is the
 * entry point and wraps the query with AsExpandable before filtering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using LinqKit;

namespace BRASALIX.Models.Filter
{
    /// <summary>
    /// A node is a group when Filters is non-null, even if empty; otherwise it is a leaf tested
    /// with its own Field, Operator and Value, which a group node never contributes.
    /// </summary>
    public class KendoFilter : FilterInfo
    {
        /// <summary>
        /// Gets or sets the filters
        /// </summary>
        public List<KendoFilter> Filters { get; set; }


        /// <summary>
        /// Gets or sets the logic
        /// </summary>
        public LogicalOperations Logic { get; set; }


        /// <summary>
        /// Converts the FilterDescriptor to a lambda expression
        /// </summary>
        /// <typeparam name="T">the type of the input parameter of the result lambda expression</typeparam>
        public Expression<Func<T, bool>> ItemToExpression<T>()
        {
            // Default GetProperty binding is case-sensitive and also finds static properties; an
            // unknown name gives null so the caller skips this test, while a null Field throws
            // ArgumentNullException.
            var propInfo = typeof(T).GetProperty(this.Field);
            if (propInfo == null)
                return null;

            string propertyName = this.Field;            
            if (propertyName.Contains("."))
                throw new NotSupportedException("Only direct members are supported for PropertyPath of FilterDescriptor.");

            // Narrower lookup: a public static property passes the first check but fails here and
            // throws InvalidOperationException.
            PropertyInfo prop = typeof(T).GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (prop == null)
                throw new InvalidOperationException(String.Format("Entity of type '{0}' does not have a property named '{1}'.", typeof(T).Name, propertyName));
            
            Type targetType = prop.PropertyType;
            ParameterExpression p = Expression.Parameter(typeof(T), "o");
            Expression memberAccess = Expression.Property(p, prop);

            // The text Value is converted so both comparison operands share the property's type,
            // nullable included: Value "5" on an int? property gives Constant(5, int?) and the
            // lambda o => o.Prop == 5. The Parse calls use the current culture and throw
            // FormatException on malformed text. Types without a branch keep the raw string
            // constant.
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


            // Passed only to StartsWith and EndsWith, which then match case-insensitively;
            // Contains uses the one-argument overload and gets no comparison argument.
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

                // The four text operators call string methods on the property, so they need a
                // string property; on another type Expression.Call throws ArgumentException.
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

                // Ordering operators need a property type that defines them, such as int, decimal,
                // DateTime or TimeSpan; on a string property Expression.GreaterThan throws
                // InvalidOperationException.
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
                // Every FilterOperations member has a case, so only a value cast from outside the
                // enum reaches this.
                default:
                    throw new NotSupportedException(String.Format("Filter operator '{0}' is not supported yet.", this.Operator.ToString()));
            }
            // The same parameter object is used for the property access, so the body binds to the
            // lambda's input.
            return Expression.Lambda<Func<T, bool>>(selectedTypeExpression, p);
        }

        /// <summary>
        /// Converts the CompositeFilterDescriptor to a lambda expression.
        /// </summary>
        /// <typeparam name="T">the type of the input parameter of the result lambda expression</typeparam>
        public Expression<Func<T, bool>> ToExpression<T>()
        {
            // An empty or missing group, or one whose fields are all unknown, yields null. Callers
            // must not pass that to Where, which throws ArgumentNullException on a null predicate.
            if (this.Filters == null || this.Filters.Count == 0)
                return null;

            Expression<Func<T, bool>> lambda = null;
            // Between iterations this list holds at most one finished predicate: each pass adds
            // the next child's result, drops it if null, and folds when two are present.
            IList<Expression> exp = new List<Expression>();
            foreach (KendoFilter filter in this.Filters)
            {

                // A non-null Filters list, even an empty one, makes the child a group; an empty
                // group returns null and is dropped like an unknown field.
                if (filter.Filters != null)
                    exp.Add(filter.ToExpression<T>());
                else
                    exp.Add(filter.ItemToExpression<T>());
                // A test on a field the entity lacks gives null and is skipped.
                exp.Remove(null);


                if (exp.Count > 1)
                {
                    // The casts always succeed, since every entry came from ToExpression or
                    // ItemToExpression.
                    lambda = exp.FirstOrDefault() as Expression<Func<T, bool>>;
                    exp.Remove(lambda);
                    while (exp.Count > 0)
                    {
                        var temp = exp.FirstOrDefault() as Expression<Func<T, bool>>;
                        if (this.Logic == LogicalOperations.OR)
                            lambda = lambda.Or(temp);
                        else
                            lambda = lambda.And(temp);
                        exp.Remove(temp);
                    }
                    // The combined predicate is kept for the filters that follow.
                    exp.Add(lambda);
                }
                else
                {
                    // With zero or one entry, lambda becomes that entry or null; when the first
                    // child names an unknown field, lambda stays null until a later child yields a
                    // test.
                    lambda = exp.FirstOrDefault() as Expression<Func<T, bool>>;
                }
            }
            // The fold is left-nested: children A, B, C under AND give (A && B) && C, and the same
            // shape with || under OR.
            return lambda;
        }


        /// <summary>
        /// Filter a IQueryable
        /// </summary>
        /// <param name="inputQuery">the query to filter</param>
        public IQueryable<T> FilterIQueryable<T>(IQueryable<T> inputQuery)
            where T : class
        {
            // An empty group adds no Where at all, while a group whose children all yield null
            // gets the match-all predicate below.
            if (this.Filters == null || this.Filters.Count == 0)
                return inputQuery.AsExpandable();
            // AsExpandable wraps the query in LinqKit's expandable query, which processes
            // predicates built with LinqKit's And/Or before they reach the underlying provider.
            return inputQuery.AsExpandable().Where(ToExpression<T>() ?? (o => true));
        }
    }
}
