/*
 * Combines predicate expression trees into one predicate that a LINQ provider can still translate.
 * Each pairwise Compose rebinds the second lambda's parameters onto the first's with
 * ParameterRebinder, then joins the two bodies with a caller-given Expression factory. The list
 * overloads fold from left to right, and And, Or, AndAlso and OrElse each pick a factory. True and
 * False give neutral starting values.
 */
using System.Linq;
using System.Linq.Expressions;

namespace Platform.DynamicLinq;

public static class DynamicLinqFilter
{
    /// <summary>
    /// Parameters are paired by position, so second needs at least as many as first. Without
    /// rebinding, x =&gt; x.A &gt; 1 and y =&gt; y.B &lt; 5 would give a body naming y under a
    /// lambda that declares only x; with it, the result is x =&gt; x.A &gt; 1 joined with x.B &lt;
    /// 5.
    /// </summary>
    public static Expression<T> Compose<T>(
       this Expression<T> first,
       Expression<T> second,
       System.Func<Expression, Expression, Expression> merge)
    {
        // build parameter map (from parameters of second to parameters of first)
        var map = first.Parameters.Select((f, i) => new { f, s = second.Parameters[i] }).ToDictionary(p => p.s, p => p.f);

        // replace parameters in the second lambda expression with parameters from the first
        var secondBody = ParameterRebinder.ReplaceParameters(map, second.Body);

        // apply composition of lambda expression bodies to parameters from the first expression 
        return Expression.Lambda<T>(merge(first.Body, secondBody), first.Parameters);
    }

    public static Expression<System.Func<T, bool>> Compose<T>(
           this IEnumerable<Expression<System.Func<T, bool>>> values,
           System.Func<Expression, Expression, Expression> merge)
    {
        // Nulls are skipped wherever they appear, and an empty or all-null sequence gives null; a,
        // b, c become (a op b) op c.
        Expression<System.Func<T, bool>> current = null;
        foreach (var value in values)
        {
            if (current == null)
                current = value;
            else if (value != null)
                current = current.Compose(value, merge);
        }

        return current;
    }

    /// <summary>
    /// The same fold over plain expressions without rebinding, so the parts must already share
    /// their parameters.
    /// </summary>
    public static Expression Compose(
          this IEnumerable<Expression> values,
          System.Func<Expression, Expression, Expression> merge)
    {
        Expression current = null;
        foreach (var value in values)
        {
            if (current == null)
            {
                current = value;
            }
            else if (value != null)
            {
                current = merge(current, value);
            }
        }

        return current;
    }

    public static Expression<System.Func<T, bool>> AndAll<T>(this IEnumerable<Expression<System.Func<T, bool>>> values)
    {
        // And and Or evaluate both sides, while AndAlso and OrElse short-circuit; this matters
        // when a check such as x != null guards x.Name.
        return values.Compose(Expression.And);
    }

    public static Expression<System.Func<T, bool>> OrAll<T>(this IEnumerable<Expression<System.Func<T, bool>>> values)
    {
        return values.Compose(Expression.Or);
    }

    public static Expression<System.Func<T, bool>> AndAlsoAll<T>(this IEnumerable<Expression<System.Func<T, bool>>> values)
    {
        return values.Compose(Expression.AndAlso);
    }

    public static Expression<System.Func<T, bool>> OrElseAll<T>(this IEnumerable<Expression<System.Func<T, bool>>> values)
    {
        return values.Compose(Expression.OrElse);
    }

    public static Expression<System.Func<T, bool>>[] Concat<T>(this Expression<System.Func<T, bool>> first, params Expression<System.Func<T, bool>>[] values)
    {
        return first.AsArray().Concat(values).ToArray();
    }

    public static Expression<System.Func<T, bool>> And<T>(this Expression<System.Func<T, bool>> first, params Expression<System.Func<T, bool>>[] values)
    {
        return first.Concat(values).Compose(Expression.And);
    }

    public static Expression<System.Func<T, bool>> Or<T>(this Expression<System.Func<T, bool>> first, params Expression<System.Func<T, bool>>[] values)
    {
        return first.Concat(values).Compose(Expression.Or);
    }

    public static Expression<System.Func<T, bool>> AndAlso<T>(this Expression<System.Func<T, bool>> first, params Expression<System.Func<T, bool>>[] values)
    {
        return first.Concat(values).Compose(Expression.AndAlso);
    }

    public static Expression<System.Func<T, bool>> OrElse<T>(this Expression<System.Func<T, bool>> first, params Expression<System.Func<T, bool>>[] values)
    {
        return first.Concat(values).Compose(Expression.OrElse);
    }

    /// <summary>
    /// Returns its argument unchanged; passing a lambda here makes the compiler build an expression
    /// tree from it.
    /// </summary>
    public static Expression<System.Func<T, bool>> GetExpression<T>(Expression<System.Func<T, bool>> f)
    {
        return f;
    }

    /// <summary>
    /// false is the neutral starting value for Or chains and true for And chains.
    /// </summary>
    public static Expression<System.Func<T, bool>> False<T>()
    {
        return f => false;
    }

    public static Expression<System.Func<T, bool>> True<T>()
    {
        return f => true;
    }

    private class ParameterRebinder : ExpressionVisitor
    {
        private readonly Dictionary<ParameterExpression, ParameterExpression> map;

        public ParameterRebinder(Dictionary<ParameterExpression, ParameterExpression> map)
        {
            this.map = map ?? new Dictionary<ParameterExpression, ParameterExpression>();
        }

        public static Expression ReplaceParameters(Dictionary<ParameterExpression, ParameterExpression> map, Expression exp)
        {
            return new ParameterRebinder(map).Visit(exp);
        }

        /// <summary>
        /// Swaps each mapped parameter for its replacement and leaves unmapped ones, such as those
        /// of nested lambdas, unchanged.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression p)
        {
            if (map.TryGetValue(p, out ParameterExpression replacement))
            {
                p = replacement;
            }

            return base.VisitParameter(p);
        }
    }
}
