/*
 * Turns a LINQ query expression tree into a MessageBusDataSelection: a filter string, include
 * paths, sort keys and skip/take counts. Translate resets the selection and visits the tree. Each
 * recognised Queryable or QueryExtensions operator visits its source argument first, so operators
 * are collected in the order they were written. While a Where predicate is being rendered, the
 * expressionBuilder field is set, and method calls, operators, members and constants are written
 * into it as text instead of being treated as query operators. TypeSystem finds the element type
 * of a sequence type.
 */
using Platform.Extensions;
using Platform.MessageBus.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace Platform.MessageBus.Queryable
{
    /// <summary>
    /// State lives in the two fields, so one instance can translate only one expression at a time.
    /// </summary>
    public class QueryTranslator : ExpressionVisitor
    {
        public QueryTranslator()
        {
        }

        /// <summary>
        /// The selection is replaced on every call, so results from an earlier Translate are not
        /// mixed in.
        /// </summary>
        public MessageBusDataSelection Translate(Expression expression)
        {
            selection = new MessageBusDataSelection();            
            
            Visit(expression);
            
            return selection;
        }

        /// <summary>
        /// Lambdas passed to Queryable operators arrive wrapped in Quote nodes. Those wrappers are
        /// removed so the lambda itself can be cast.
        /// </summary>
        private static Expression StripQuotes(Expression e)
        {
            while (e.NodeType == ExpressionType.Quote)
            {
                e = ((UnaryExpression)e).Operand;
            }
            return e;
        }

        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            // A call inside a predicate, such as x.Name.StartsWith("a"), is rendered as
            // Name.StartsWith("a"). The receiver is visited first, then the arguments, separated
            // by commas.
            if (expressionBuilder != null) // Inside prepare Where selection
            {
                Visit(m.Object);
                expressionBuilder.Append(".");
                expressionBuilder.Append(m.Method.Name);

                expressionBuilder.Append("(");
                foreach (var arg in m.Arguments)
                {
                    Visit(arg);
                    if (m.Arguments.IndexOf(arg) != m.Arguments.Count - 1)
                        expressionBuilder.Append(", ");
                }
                expressionBuilder.Append(")");

                return m;
            }

            // Any other method falls through and is returned without visiting its source, so
            // operators below an unrecognised call are not collected.
            if (m.Method.DeclaringType == typeof(System.Linq.Queryable))
            {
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
                        break;
                }
            }
            else if(m.Method.DeclaringType == typeof(QueryExtensions))
            {
                switch (m.Method.Name)
                {
                    case "Include":
                        return VisitInclude(m);
                    case "ThenInclude":
                        return VisitThenInclude(m);
                    default:
                        break;
                }
            }                

            return m;
        }

        private Expression VisitWhere(MethodCallExpression m)
        {
            // Argument 1 is the quoted predicate lambda; argument 0 is the source query, which is
            // visited first so that earlier operators are collected.
            Visit(m.Arguments[0]);
            // Several Where calls are combined with &&. For example, Where(x => x.A == 1).Where(x
            // => x.B) gives "((A == 1)) && (B)".
            LambdaExpression lambda = (LambdaExpression)StripQuotes(m.Arguments[1]);
            expressionBuilder = new StringBuilder();
            Visit(lambda.Body); // Prepare partial string selection
            if (selection.Where != null)
                selection.Where = string.Format("({0}) && ({1})", selection.Where, expressionBuilder); // Append others conditions
            else
                selection.Where = expressionBuilder.ToString();
            // Clearing the builder returns VisitMethodCall to operator mode for the calls further
            // up the tree.
            expressionBuilder = null;
            return m;
        }

        /// <summary>
        /// Only a lambda whose body is a plain member access counts; any other selector is ignored.
        /// The member name is appended through the Add extension, and the returned array is stored.
        /// </summary>
        private Expression VisitInclude(MethodCallExpression m)
        {
            Visit(m.Arguments[0]);
            MemberExpression member = (StripQuotes(m.Arguments[1]) as LambdaExpression)?.Body as MemberExpression;
            if (member != null)
            {
                selection.Include = selection.Include.Add(member.Member.Name);
                return m;
            }


            return m;
        }

        private Expression VisitThenInclude(MethodCallExpression m)
        {
            Visit(m.Arguments[0]);
            MemberExpression member = (StripQuotes(m.Arguments[1]) as LambdaExpression)?.Body as MemberExpression;
            if (member != null)
            {
                if (selection.Include == null)
                    throw new NotSupportedException("ThenInclude method call can only appear after Include method call");

                // The member is joined to the most recent Include path with a dot, so Include(x =>
                // x.Order).ThenInclude(o => o.Lines) gives "Order.Lines".
                selection.Include[selection.Include.Length - 1] = string.Join(".", selection.Include[selection.Include.Length - 1], member.Member.Name);
                return m;
            }


            return m;
        }

        private Expression VisitOrderBy(MethodCallExpression m)
        {
            Visit(m.Arguments[0]);
            MemberExpression member = (StripQuotes(m.Arguments[1]) as LambdaExpression)?.Body as MemberExpression;
            if (member != null)
            {
                // OrderBy replaces any earlier sort keys with a single entry. For example,
                // OrderBy(x => x.Name).ThenByDescending(x => x.Age) ends as ["Name ASC", "Age
                // DESC"].
                selection.Order = new[] { member.Member.Name + " ASC" };
                return m;
            }

            return m;
        }

        private Expression VisitOrderByDescending(MethodCallExpression m)
        {
            Visit(m.Arguments[0]);
            MemberExpression member = (StripQuotes(m.Arguments[1]) as LambdaExpression)?.Body as MemberExpression;
            if (member != null)
            {
                selection.Order = new[] { member.Member.Name + " DESC" };
                return m;
            }

            return m;
        }

        private Expression VisitThenBy(MethodCallExpression m)
        {
            Visit(m.Arguments[0]);
            MemberExpression member = (StripQuotes(m.Arguments[1]) as LambdaExpression)?.Body as MemberExpression;
            if (member != null)
            {
                // ThenBy adds to the list that OrderBy started, so it needs one to exist.
                if (selection.Order == null)
                    throw new NotSupportedException("ThenBy method call can only appear after OrderBy or OrderByDescending method call");

                selection.Order = selection.Order.Add(member.Member.Name + " ASC");
                return m;
            }

            return m;
        }

        private Expression VisitThenByDescending(MethodCallExpression m)
        {
            Visit(m.Arguments[0]);
            MemberExpression member = (StripQuotes(m.Arguments[1]) as LambdaExpression)?.Body as MemberExpression;
            if (member != null)
            {
                if (selection.Order == null)
                    throw new NotSupportedException("ThenByDescending method call can only appear after OrderBy or OrderByDescending method call");

                selection.Order = selection.Order.Add(member.Member.Name + " DESC");
                return m;
            }

            return m;
        }

        private Expression VisitSkip(MethodCallExpression m)
        {
            Visit(m.Arguments[0]);
            ConstantExpression constantExpression = StripQuotes(m.Arguments[1]) as ConstantExpression;
            // Only an int constant is captured. Any other argument shape leaves Skip unchanged.
            if (constantExpression != null && constantExpression.Type == typeof(int))
                selection.Skip = (int)constantExpression.Value;

            return m;
        }

        private Expression VisitTake(MethodCallExpression m)
        {
            Visit(m.Arguments[0]);
            ConstantExpression constantExpression = StripQuotes(m.Arguments[1]) as ConstantExpression;
            // The same rule as Skip: only an int constant sets Take.
            if (constantExpression != null && constantExpression.Type == typeof(int))
                selection.Take = (int)constantExpression.Value;

            return m;
        }

        /// <summary>
        /// Only logical Not is rendered. Any other unary node is rejected, including the Convert
        /// that the compiler adds when comparing an int with a nullable int.
        /// </summary>
        protected override Expression VisitUnary(UnaryExpression u)
        {
            switch (u.NodeType)
            {
                case ExpressionType.Not:
                    expressionBuilder.Append("!");
                    Visit(u.Operand);
                    break;
                default:
                    throw new NotSupportedException(string.Format("The unary operator '{0}' is not supported", u.NodeType));
            }
            return u;
        }

        /// <summary>
        /// Every binary node is wrapped in parentheses, so precedence survives. For example, x.A
        /// &gt; 1 &amp;&amp; !x.B renders as "((A &gt; 1) &amp;&amp; !B)".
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
        /// The type is matched by its simple name. new Guid("...") is rendered as Guid("..."), and
        /// its string argument is quoted by VisitConstant.
        /// </summary>
        protected override Expression VisitNew(NewExpression n)
        {
            switch (n.Type.Name)
            {
                case "Guid":
                    if (n.Arguments.Count != 1)
                        throw new NotSupportedException(string.Format("The new operator of type {0} requires a single string argument", n.Type));
                    expressionBuilder.Append("Guid(");
                    Visit(n.Arguments[0]);
                    expressionBuilder.Append(")");
                    break;
                default:
                    throw new NotSupportedException(string.Format("The new operator for type {0} is not supported", n.Type));
            }



            return n;
        }

        /// <summary>
        /// The query root is an IQueryable constant and writes nothing. Every other constant
        /// becomes literal text.
        /// </summary>
        protected override Expression VisitConstant(ConstantExpression c)
        {
            IQueryable q = c.Value as IQueryable;
            if (q == null)
            {
                if (c.Value == null)
                    expressionBuilder.Append("null");
                else if (c.Value is Guid)
                {
                    expressionBuilder.Append("Guid(");
                    // A Guid's text holds no quote or backslash, so it is quoted as it stands.
                    expressionBuilder.Append('\"');
                    expressionBuilder.Append(c.Value);
                    expressionBuilder.Append('\"');
                    expressionBuilder.Append(')');
                }
                else
                {
                    switch (Type.GetTypeCode(c.Value.GetType()))
                    {
                        case TypeCode.Boolean:
                            expressionBuilder.Append(((bool)c.Value) ? "true" : "false");
                            break;

                        // Backslashes are escaped before quotes, so the backslashes added for
                        // quotes are not doubled. For example, a"b\ becomes "a\"b\\".
                        case TypeCode.String:
                            expressionBuilder.Append('\"');
                            expressionBuilder.Append(((string)c.Value).Replace("\\", "\\\\").Replace("\"", "\\\""));
                            expressionBuilder.Append('\"');
                            break;

                        case TypeCode.Object:
                            throw new NotSupportedException(string.Format("The constant for '{0}' is not supported", c.Value));

                        // The invariant culture keeps the decimal point as '.', so 1.5 is never
                        // written as 1,5.
                        case TypeCode.Single:
                        case TypeCode.Double:
                        case TypeCode.Decimal:
                            expressionBuilder.Append(Convert.ToString(c.Value, CultureInfo.InvariantCulture));
                            break;

                        // The Kind is not written, so a UTC value and a local value with the same
                        // clock reading give the same text.
                        case TypeCode.DateTime:
                            // A date is written in quotes, in a culture-free form that the receiving parser reads.
                            expressionBuilder.Append("\"" + ((DateTime)c.Value).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "\"");
                            break;

                        // An enum value also reaches this branch, because its type code is its
                        // underlying integer's. Append then writes its name.
                        default:
                            // Other values go through the current culture's formatting.
                            expressionBuilder.Append(c.Value);
                            break;
                    }
                }
            }

            return c;
        }

        /// <summary>
        /// Only members read directly from the lambda parameter are rendered, as their bare name.
        /// Nested access such as x.A.B is rejected, and so are captured local variables, which are
        /// members of a closure constant. Values in a predicate must therefore be literal
        /// constants.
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

        /// <summary>
        /// Null outside a Where predicate and set while one is rendered. VisitMethodCall uses it to
        /// choose between rendering a call and handling it as a query operator.
        /// </summary>
        private StringBuilder expressionBuilder;
        private MessageBusDataSelection selection;
    }

    /// <summary>
    /// Finds the T of the IEnumerable&lt;T&gt; that a type implements, or returns the type itself
    /// when there is none. For example, List&lt;int&gt; gives int, int[] gives int, and string
    /// gives string rather than char.
    /// </summary>
    internal static class TypeSystem
    {
        internal static Type GetElementType(this Type seqType)
        {
            Type ienum = FindIEnumerable(seqType);

            if (ienum == null)
                return seqType;

            return ienum.GetGenericArguments()[0];
        }

        /// <summary>
        /// Checks are made in this order: arrays, the type's own generic arguments, its interfaces
        /// searched recursively, then its base class. For Dictionary&lt;string,int&gt;, neither
        /// string nor int matches, so the interface search returns
        /// IEnumerable&lt;KeyValuePair&lt;string,int&gt;&gt;.
        /// </summary>
        private static Type FindIEnumerable(Type seqType)
        {
            if (seqType == null || seqType == typeof(string))
                return null;

            if (seqType.IsArray)
                return typeof(IEnumerable<>)
                    .MakeGenericType(seqType.GetElementType());

            if (seqType.IsGenericType)
                foreach (Type arg in seqType.GetGenericArguments())
                {
                    Type ienum = typeof(IEnumerable<>).MakeGenericType(arg);

                    if (ienum.IsAssignableFrom(seqType))
                        return ienum;
                }

            Type[] ifaces = seqType.GetInterfaces();

            if (ifaces != null && ifaces.Length > 0)
                foreach (Type iface in ifaces)
                {
                    Type ienum = FindIEnumerable(iface);
                    if (ienum != null)
                        return ienum;
                }

            if (seqType.BaseType != null && seqType.BaseType != typeof(object))
                return FindIEnumerable(seqType.BaseType);

            return null;
        }
    }
}
