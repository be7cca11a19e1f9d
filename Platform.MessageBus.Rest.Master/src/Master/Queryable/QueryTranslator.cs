/*
 * Converts a LINQ query expression tree into a MessageBusEntityQuerySelection by walking it with
 * ExpressionVisitor. Translate resets the selection and visits the outermost call. VisitMethodCall
 * first recurses into each operator's source argument, so the chain is applied in source order,
 * then hands Queryable and QueryExtensions operators to handlers that fill Where, Order, Skip,
 * Take and Include. Only Where renders its lambda body to text: while expressionBuilder is
 * non-null, the member, constant, unary, binary, new and method-call visits append text instead of
 * touching the selection. Both fields are per-call state, so one instance serves one Translate at
 * a time.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Platform.Extensions;

namespace Platform.MessageBus.Rest.Master.Queryable
{
    public class QueryTranslator : ExpressionVisitor
    {

        #region Members

        /// <summary>
        /// Null between Where bodies and non-null while one is being rendered. Its null check is
        /// what switches VisitMethodCall between rendering text and filling the selection.
        /// </summary>
        private StringBuilder expressionBuilder;
        /// <summary>
        /// The result being filled by the current Translate call; Translate replaces it at the
        /// start.
        /// </summary>
        private MessageBusEntityQuerySelection selection;

        #endregion Members


        #region Constructors

        /// <summary>
        /// Holds no state of its own until Translate sets the selection.
        /// </summary>
        public QueryTranslator() { }

        #endregion Constructors


        #region Methods

        /// <summary>
        /// Builds a new selection on every call, so one translator can be reused for several
        /// queries. Each query call is matched against the operators handled below, earlier ones first.
        /// </summary>
        public MessageBusEntityQuerySelection Translate(Expression expression)
        {
            selection = new MessageBusEntityQuerySelection();

            // For q.Where(a).OrderBy(b).Take(5), the outermost node is Take. Its first argument is
            // the OrderBy call, whose first argument is the Where call, so Where is handled first
            // and Take last.
            Visit(expression);

            return selection;
        }

        /// <summary>
        /// Queryable operators receive their lambdas wrapped in Quote nodes; the loop removes any
        /// number of wrappers and returns other nodes unchanged.
        /// </summary>
        private static Expression StripQuotes(Expression e)
        {
            while (e.NodeType == ExpressionType.Quote)
            {
                e = ((UnaryExpression)e).Operand;
            }
            return e;
        }

        /// <summary>
        /// The member an operator's key selector (x => x.Name) reads.
        /// </summary>
        private static MemberExpression KeyOf(Expression e) => (StripQuotes(e) as LambdaExpression)?.Body as MemberExpression;

        /// <summary>
        /// In text mode, a call inside a Where body is written as object.Method(arg, arg). For
        /// example, x.Name.StartsWith("a") gives Name.StartsWith("a"). The receiver and each
        /// argument go through the same visits, so the member and constant rules below apply to
        /// them too.
        /// </summary>
        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            if (expressionBuilder != null)
            {
                Visit(m.Object);

                expressionBuilder.Append(".");
                expressionBuilder.Append(m.Method.Name);
                expressionBuilder.Append("(");

                foreach (Expression expr in m.Arguments)
                {
                    Visit(expr);

                    // The ", " separator goes after every argument except the last.
                    if (m.Arguments.IndexOf(expr) != m.Arguments.Count - 1)
                        expressionBuilder.Append(", ");
                }

                expressionBuilder.Append(")");

                return m;
            }

            if (m.Method.DeclaringType == typeof(System.Linq.Queryable) && expressionBuilder == null)
            {
                // The operators before this one come first.
                Visit(m.Arguments[0]);
                // Queryable operators not listed here, such as Select or Distinct, return
                // unchanged and add nothing to the selection, although their source chain has
                // already been visited.
                switch (m.Method.Name)
                {
                    case "Where":
                        return VisitWhere(m);
                    case "OrderBy":
                        return VisitOrderBy(m);
                    case "OrderByDescending":
                        return VisitOrderByDescending(m);
                    case "ThenBy":
                        return VisitThenBy(m);
                    case "ThenByDescending":
                        return VisitThenByDescending(m);
                    case "Skip":
                        return VisitSkip(m);
                    case "Take":
                        return VisitTake(m);
                    default:
                        return m;

                }
            }
            else if (m.Method.DeclaringType == typeof(QueryExtensions) && expressionBuilder == null)
            {
                // Include and ThenInclude, declared on QueryExtensions, are handled in the same
                // source-first order. ThenInclude therefore finds the Include entry it extends.
                Visit(m.Arguments[0]);
                switch (m.Method.Name)
                {
                    case "Include":
                        return VisitInclude(m);
                    case "ThenInclude":
                        return VisitThenInclude(m);
                    default:
                        return m;
                }
            }
            // Calls declared on any other type are neither translated nor descended into in query
            // mode.
            return m;
        }

        /// <summary>
        /// Several Where calls are combined with &amp;&amp;. For example, Where(x =&gt; x.Age &gt;
        /// 3).Where(x =&gt; x.Name == "x") first gives (Age &gt; 3), then ((Age &gt; 3)) &amp;&amp;
        /// ((Name == "x")).
        /// </summary>
        private Expression VisitWhere(MethodCallExpression m)
        {
            LambdaExpression lambda = (LambdaExpression)StripQuotes(m.Arguments[1]);
            expressionBuilder = new StringBuilder();

            Visit(lambda.Body);

            if (selection.Where != null)
                selection.Where = string.Format("({0}) && ({1})", selection.Where, expressionBuilder);
            else
                selection.Where = expressionBuilder.ToString();

            // Clearing the builder returns to query mode. Without this, the next operator in the
            // chain would be rendered as text instead of filling the selection.
            expressionBuilder = null;

            return m;
        }

        /// <summary>
        /// Records only the last member name of the selector, so x =&gt; x.A.B adds "B". A selector
        /// whose body is not a member access is ignored. The result of Add is assigned back to
        /// Include.
        /// </summary>
        private Expression VisitInclude(MethodCallExpression m)
        {
            MemberExpression memberExpr = KeyOf(m.Arguments[1]);
            if (memberExpr != null)
            {
                selection.Include = selection.Include.Add(memberExpr.Member.Name);
                return m;
            }

            return m;
        }

        /// <summary>
        /// Extends the most recent Include entry in place with a dot: Include(x =&gt;
        /// x.Orders).ThenInclude(o =&gt; o.Lines) gives "Orders.Lines".
        /// </summary>
        private Expression VisitThenInclude(MethodCallExpression m)
        {
            MemberExpression memberExpr = KeyOf(m.Arguments[1]);
            if (memberExpr != null)
            {
                if (selection.Include == null)
                    throw new NotSupportedException("ThenInclude method call can only appear after Include method call");

                selection.Include[selection.Include.Length - 1] = string.Join(".", selection.Include[selection.Include.Length - 1], memberExpr.Member.Name);
                return m;
            }

            return m;
        }

        /// <summary>
        /// Replaces Order with a single ascending entry, so a later OrderBy discards any ordering
        /// built before it.
        /// </summary>
        private Expression VisitOrderBy(MethodCallExpression m)
        {
            MemberExpression memberExpr = KeyOf(m.Arguments[1]);
            if (memberExpr != null)
            {
                selection.Order = new string[] { memberExpr.Member.Name + " ASC" };
                return m;
            }

            return m;
        }

        /// <summary>
        /// Same as OrderBy but with " DESC", and it also discards earlier ordering.
        /// </summary>
        private Expression VisitOrderByDescending(MethodCallExpression m)
        {
            MemberExpression memberExpr = KeyOf(m.Arguments[1]);
            if (memberExpr != null)
            {
                selection.Order = new string[] { memberExpr.Member.Name + " DESC" };
                return m;
            }

            return m;
        }

        /// <summary>
        /// Appends to the Order array, so OrderBy(x =&gt; x.Name).ThenBy(x =&gt; x.Age) gives
        /// ["Name ASC", "Age ASC"]. It throws if no OrderBy or OrderByDescending came earlier.
        /// </summary>
        private Expression VisitThenBy(MethodCallExpression m)
        {
            MemberExpression memberExpr = KeyOf(m.Arguments[1]);
            if (memberExpr != null)
            {
                if (selection.Order == null)
                    throw new NotSupportedException("ThenBy method call can only appear after OrderBy or OrderByDescending method call");

                selection.Order = selection.Order.Add(memberExpr.Member.Name + " ASC");
                return m;
            }

            return m;
        }

        /// <summary>
        /// Appends a " DESC" entry, for example ["Name ASC", "Age DESC"]. It has the same
        /// requirement that an earlier ordering exists.
        /// </summary>
        private Expression VisitThenByDescending(MethodCallExpression m)
        {
            MemberExpression memberExpr = KeyOf(m.Arguments[1]);
            if (memberExpr != null)
            {
                if (selection.Order == null)
                    throw new NotSupportedException("ThenByDescending method call can only appear after OrderBy or OrderByDescending method call");

                selection.Order = selection.Order.Add(memberExpr.Member.Name + " DESC");
                return m;
            }

            return m;
        }

        /// <summary>
        /// Only a literal int is read. Skip(n) with a local n arrives as a member access on a
        /// captured value, not a constant, so it is ignored and Skip keeps any earlier value.
        /// </summary>
        private Expression VisitSkip(MethodCallExpression m)
        {
            ConstantExpression constExpr = StripQuotes(m.Arguments[1]) as ConstantExpression;
            if (constExpr != null && constExpr.Type == typeof(int))
                selection.Skip = (int)constExpr.Value;

            return m;
        }

        /// <summary>
        /// Same rule as VisitSkip: a literal int count sets Take, and a later Take overrides an
        /// earlier one.
        /// </summary>
        private Expression VisitTake(MethodCallExpression m)
        {
            ConstantExpression constExpr = StripQuotes(m.Arguments[1]) as ConstantExpression;
            if (constExpr != null && constExpr.Type == typeof(int))
                selection.Take = (int)constExpr.Value;

            return m;
        }

        /// <summary>
        /// Only logical not is rendered, as a "!" prefix. Every other unary node throws, including
        /// the Convert nodes C# inserts when comparing a nullable or enum member with a value.
        /// </summary>
        protected override Expression VisitUnary(UnaryExpression u)
        {
            if (u.NodeType == ExpressionType.Not)
            {
                expressionBuilder.Append("!");
                Visit(u.Operand);
            }
            else
            {
                throw new NotSupportedException(string.Format("The unary operator '{0}' is not supported", u.NodeType));
            }

            return u;
        }

        /// <summary>
        /// Each binary node is wrapped in its own parentheses, so x.Age &gt; 3 &amp;&amp; x.Active
        /// gives ((Age &gt; 3) &amp;&amp; Active). Arithmetic operators such as Add fall to the
        /// default case and throw.
        /// </summary>
        protected override Expression VisitBinary(BinaryExpression b)
        {
            expressionBuilder.Append("(");

            Visit(b.Left);

            switch (b.NodeType)
            {
                case ExpressionType.AndAlso:
                    expressionBuilder.Append(" && ");
                    break;

                case ExpressionType.OrElse:
                    expressionBuilder.Append(" || ");
                    break;

                case ExpressionType.And:
                    expressionBuilder.Append(" & ");
                    break;

                case ExpressionType.Or:
                    expressionBuilder.Append(" | ");
                    break;

                case ExpressionType.Equal:
                    expressionBuilder.Append(" == ");
                    break;

                case ExpressionType.NotEqual:
                    expressionBuilder.Append(" != ");
                    break;

                case ExpressionType.LessThan:
                    expressionBuilder.Append(" < ");
                    break;

                case ExpressionType.LessThanOrEqual:
                    expressionBuilder.Append(" <= ");
                    break;

                case ExpressionType.GreaterThan:
                    expressionBuilder.Append(" > ");
                    break;

                case ExpressionType.GreaterThanOrEqual:
                    expressionBuilder.Append(" >= ");
                    break;

                default:
                    throw new NotSupportedException(string.Format("The binary operator '{0}' is not supported", b.NodeType));

            }

            Visit(b.Right);

            expressionBuilder.Append(")");
            return b;
        }

        /// <summary>
        /// The type is matched by simple name only. new Guid("...") is written as Guid("...") with
        /// its string argument quoted by VisitConstant, and any other constructor throws.
        /// </summary>
        protected override Expression VisitNew(NewExpression n)
        {
            if (n.Type.Name == "Guid")
            {
                if (n.Arguments.Count != 1)
                    throw new NotSupportedException(string.Format("The new operator of type {0} requires a single string argument", n.Type));
                expressionBuilder.Append("Guid(");
                Visit(n.Arguments[0]);
                expressionBuilder.Append(")");
            }
            else
            {
                throw new NotSupportedException(string.Format("The new operator for type {0} is not supported", n.Type));
            }

            return n;
        }

        protected override Expression VisitConstant(ConstantExpression c)
        {
            // The root of the query chain is a constant holding the IQueryable. It is reached in
            // query mode, where the builder is null, so this check keeps it from being written.
            IQueryable q = c.Value as IQueryable;

            if (q == null && c.Value != null)
            {
                if (c.Value is Guid)
                {
                    expressionBuilder.Append("Guid(");
                    expressionBuilder.Append("\"");
                    // The Guid is written through its default ToString form, between quotes inside
                    // Guid(...).
                    expressionBuilder.Append(c.Value);
                    expressionBuilder.Append("\"");
                    expressionBuilder.Append(")");
                }
                else
                {
                    switch (Type.GetTypeCode(c.Value.GetType()))
                    {
                        case TypeCode.Boolean:
                            expressionBuilder.Append(((bool)c.Value) ? "true" : "false");
                            break;

                        case TypeCode.String:
                            expressionBuilder.Append("\"");
                            // The string value is written between double quotes, its backslashes
                            // and quotes escaped with a backslash.
                            expressionBuilder.Append(((string)c.Value).Replace("\\", "\\\\").Replace("\"", "\\\""));
                            expressionBuilder.Append("\"");
                            break;

                        case TypeCode.Object:
                            // Constants whose TypeCode is Object throw here; examples are TimeSpan
                            // and DateTimeOffset values.
                            throw new NotSupportedException(string.Format("The constant for '{0}' is not supported", c.Value));

                        case TypeCode.Single:
                        case TypeCode.Double:
                        case TypeCode.Decimal:
                            // The invariant culture keeps the decimal separator a dot, so 1.5 is
                            // written as 1.5 under any current culture.
                            expressionBuilder.Append(Convert.ToString(c.Value, System.Globalization.CultureInfo.InvariantCulture));
                            break;

                        case TypeCode.DateTime:
                            // A date is written in quotes, in a culture-free form that the receiving parser reads.
                            expressionBuilder.Append("\"" + ((DateTime)c.Value).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture) + "\"");
                            break;

                        default:
                            // Other numbers, chars and enums fall through here and are
                            // written with their ToString form.
                            expressionBuilder.Append(c.Value);
                            break;
                    }
                }
            }
            else if (c.Value == null)
                expressionBuilder.Append("null");

            return c;
        }

        /// <summary>
        /// Only members read directly from the lambda parameter are written, as their bare name:
        /// x.Name gives Name. Chained members such as x.A.B, and captured locals (a member on a
        /// closure constant), throw, so values must appear in the query as literals.
        /// </summary>
        protected override Expression VisitMember(MemberExpression m)
        {
            if (m.Expression != null && m.Expression.NodeType == ExpressionType.Parameter)
            {
                expressionBuilder.Append(m.Member.Name);
                return m;
            }

            throw new NotSupportedException(string.Format("The member '{0}' is not supported", m.Member.Name));
        }
        #endregion Methods
    }
}
