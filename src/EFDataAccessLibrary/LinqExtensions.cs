/*
 * WhereIf applies a predicate to a query only when the condition holds; otherwise the query passes
 * through unchanged.
 */
using System.Linq.Expressions;

public static class LinqExtensions
{
    public static IQueryable<TSource> WhereIf<TSource>(this IQueryable<TSource> source,
            bool condition, Expression<Func<TSource, bool>> predicate)
    =>
        condition
        ? source.Where(predicate)
        : source;
}
