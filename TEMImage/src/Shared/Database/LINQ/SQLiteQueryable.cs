/*
 * Query root for a LINQ provider: it holds the provider and an expression tree and hands execution
 * back to the provider whenever it is enumerated.
 */
using System.Collections;
using System.Linq.Expressions;

namespace TEMImage.Shared.Database.LINQ;

public class SQLiteQueryable<T> : IOrderedQueryable<T>
{
    public SQLiteQueryable(IQueryProvider provider)
    {
        Provider = provider;
        // The root expression is a constant pointing at this object, which query operators then
        // wrap through the second constructor.
        Expression = Expression.Constant(this);
    }

    public SQLiteQueryable(IQueryProvider provider, Expression expression)
    {
        Provider = provider;
        Expression = expression;
    }

    public Type ElementType => typeof(T);

    public Expression Expression { get; }

    public IQueryProvider Provider { get; }

    public IEnumerator<T> GetEnumerator()
    {
        // Each call asks the provider to execute the whole expression again.
        return Provider.Execute<IEnumerable<T>>(Expression).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
