/*
 * Internal contract for handing over a LINQ expression tree through one setter method.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;

namespace Platform.MessageBus.Queryable
{
    internal interface IQueryExpressionSetter
    {
        void SetExpression(Expression expression);
    }
}
