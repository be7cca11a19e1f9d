/*
 * Works in two passes. Nominator walks the tree bottom-up, visiting each node's children before
 * the node itself, and marks every node whose subtree has no lambda parameter and no queryable
 * constant. SubtreeEvaluator then walks top-down and replaces each marked node it reaches with a
 * constant. It does not descend into a node it has replaced, so only the largest marked subtrees
 * are computed.
 */
using System.Linq.Expressions;

namespace Platform.MessageBus.Rest
{
    /// <summary>
    /// Replaces the parts of a query expression that do not depend on its lambda parameters
    /// (captured variables, method calls on them) with their values, so the translator only meets
    /// constants, members of the entity and operators.
    /// </summary>
    public static class QueryEvaluator
    {
        public static Expression PartialEval(Expression expression)
        {
            var candidates = new Nominator().Nominate(expression);
            return new SubtreeEvaluator(candidates).Visit(expression)!;
        }

        /// <summary>
        /// Parameters stay in the tree. So does a constant holding a queryable, which keeps the
        /// handler at the query root in place.
        /// </summary>
        private static bool CanBeEvaluatedLocally(Expression expression)
            => expression.NodeType != ExpressionType.Parameter
               && !(expression is ConstantExpression c && c.Value is IQueryable);

        /// <summary>
        /// Finds the largest subtrees that can be evaluated on their own.
        /// </summary>
        private class Nominator : ExpressionVisitor
        {
            private readonly HashSet<Expression> Candidates = [];
            private bool CannotBeEvaluated;

            public HashSet<Expression> Nominate(Expression expression)
            {
                Visit(expression);
                return Candidates;
            }

            public override Expression? Visit(Expression? expression)
            {
                if (expression == null) return null;
                // The flag is saved and cleared so each node is judged on its own subtree. It is
                // OR-ed back afterwards, so one unevaluable child marks every ancestor as
                // unevaluable.
                var saved = CannotBeEvaluated;
                CannotBeEvaluated = false;
                base.Visit(expression);
                if (!CannotBeEvaluated)
                {
                    if (CanBeEvaluatedLocally(expression))
                    {
                        Candidates.Add(expression);
                    }
                    else
                    {
                        CannotBeEvaluated = true;
                    }
                }
                CannotBeEvaluated |= saved;
                return expression;
            }
        }

        private class SubtreeEvaluator(HashSet<Expression> candidates) : ExpressionVisitor
        {
            public override Expression? Visit(Expression? expression)
            {
                if (expression == null) return null;
                if (candidates.Contains(expression)) return Evaluate(expression);
                return base.Visit(expression);
            }

            private static Expression Evaluate(Expression expression)
            {
                // A lambda whose body ignores its parameter, such as x => true, can be nominated.
                // Returning it unchanged keeps it a tree instead of turning it into a compiled
                // delegate.
                if (expression.NodeType == ExpressionType.Constant || expression.NodeType == ExpressionType.Lambda || expression.NodeType == ExpressionType.Quote) return expression;
                // For x => x.Price > limit, the closure access to limit is compiled, run and
                // replaced by its value. x.Price and the comparison stay as written.
                var value = Expression.Lambda(expression).Compile().DynamicInvoke();
                return Expression.Constant(value, expression.Type);
            }
        }
    }
}
