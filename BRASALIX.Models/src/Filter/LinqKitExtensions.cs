using System.Linq;

namespace LinqKit
{
    /// <summary>
    /// LinqKit.Core keeps AsExpandable in LinqKit.Core.Extensions; this forwards to it under the
    /// namespace the filters import.
    /// </summary>
    public static class LinqKitExtensions
    {
        public static IQueryable<T> AsExpandable<T>(this IQueryable<T> query)
        {
            return LinqKit.Core.Extensions.AsExpandable(query);
        }
    }
}
