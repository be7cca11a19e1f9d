namespace Platform.MessageBus.Queryable {
    using System;
    using System.Data;
    using System.Text;
    using System.Linq;
    using System.Linq.Expressions;

    using Platform.MessageBus.Data;
    using Platform.Extensions;

    /// <summary>
    /// Provides basic facilities to translate LINQ expression to request the remote REST upserver.
    /// </summary>
    public class QueryTranslator : ExpressionVisitor {
        /// <summary>
        /// Initializes a new instance of the <see cref="QueryTranslator"/> class.
        /// </summary>
        public QueryTranslator() : base() {
        }

        /// <summary>
        /// Non-null only while a Where predicate body is being rendered. VisitMethodCall and the
        /// member, constant and operator visitors depend on it to tell predicate text apart from
        /// query operators.
        /// </summary>
        private StringBuilder expressionBuilder;
        private MessageBusRestSelection selection;

        /// <summary>
        /// Translates the specified query expression to the <see cref="MessageBusRestSelection"/> object.
        /// </summary>
        /// <param name="expression">The expression to translate to the selection request.</param>
        /// <returns>Returns the equivalent <see cref="MessageBusRestSelection"/> instance.</returns>
        public MessageBusRestSelection Translate(Expression expression) {
            // Translation state lives in fields, so one instance cannot translate two expressions
            // at the same time.
            this.selection = new MessageBusRestSelection();
            this.Visit(expression);
            return this.selection;
        }

        /// <summary>
        /// Strips the quotes.
        /// </summary>
        /// <returns>The quotes.</returns>
        /// <param name="e">The expression to strip quotes from.</param>
        private static Expression StripQuotes(Expression e) {
            // Lambda arguments of Queryable operators arrive wrapped in Quote nodes. All nested
            // quotes are removed.
            while (e.NodeType == ExpressionType.Quote) {
                e = ((UnaryExpression)e).Operand;
            }
            return e;
        }

        /// <summary>
        /// The member an operator's key selector (x => x.Name) reads.
        /// </summary>
        private static MemberExpression KeyOf(Expression e) => (StripQuotes(e) as LambdaExpression)?.Body as MemberExpression;

        /// <summary>
        /// Visits the method call expression.
        /// </summary>
        /// <param name="m">The method expression to visit.</param>
        protected override Expression VisitMethodCall(MethodCallExpression m) {
            // Inside a predicate a method call is written as text in the form Object.Name(args).
            // For example, s.Name.StartsWith("A") becomes Name.StartsWith("A").
            if (this.expressionBuilder != null) {
                this.Visit(m.Object);
                this.expressionBuilder.Append(".");
                this.expressionBuilder.Append(m.Method.Name);
                this.expressionBuilder.Append("(");
                foreach (var item in m.Arguments) {
                    this.Visit(item);
                    // The ", " separator is left out after the last argument.
                    if (m.Arguments.IndexOf(item) != (m.Arguments.Count - 1))
                        this.expressionBuilder.Append(", ");
                }
                this.expressionBuilder.Append(")");
                return m;
            }
            // Outside a predicate, only these Queryable operators and the QueryExtensions Include
            // and ThenInclude change the selection; each Queryable or QueryExtensions call visits
            // its source (Arguments[0]) first. Any other call is returned unchanged.
            if ((m.Method.DeclaringType == typeof(Queryable)) && (this.expressionBuilder == null)) {
                // The operators before this one come first.
                this.Visit(m.Arguments[0]);
                switch (m.Method.Name) {
                    case "Where": return this.VisitWhere(m);
                    case "OrderBy": return this.VisitOrderBy(m);
                    case "OrderByDescending": return this.VisitOrderByDescending(m);
                    case "ThenBy": return this.VisitThenBy(m);
                    case "ThenByDescending": return this.VisitThenByDescending(m);
                    case "Skip": return this.VisitSkip(m);
                    case "Take": return this.VisitTake(m);
                    default: break;
                }
                return m;
            }
            if ((m.Method.DeclaringType == typeof(QueryExtensions)) && (this.expressionBuilder == null)) {
                this.Visit(m.Arguments[0]);
                switch (m.Method.Name) {
                    case "Include": return this.VisitInclude(m);
                    case "ThenInclude": return this.VisitThenInclude(m);
                    default: break;
                }
                return m;
            }
            return m;
        }

        /// <summary>
        /// Visits the where call method.
        /// </summary>
        /// <param name="m">The method expression to visit.</param>
        private Expression VisitWhere(MethodCallExpression m) {
            // Arguments[1] holds the predicate lambda. Its body is rendered into a new builder.
            var le = (LambdaExpression)StripQuotes(m.Arguments[1]);
            this.expressionBuilder = new StringBuilder();
            this.Visit(le.Body);
            // Each further Where is combined with the earlier text. For example, "A" followed by
            // "B" gives "(A) && (B)".
            if (this.selection.Where != null)
                this.selection.Where = string.Format("({0}) && ({1})", this.selection.Where, this.expressionBuilder);
            else
                this.selection.Where = this.expressionBuilder.ToString();
            // This reset makes later method calls be treated as query operators again instead of
            // predicate text.
            this.expressionBuilder = null;
            return m;
        }

        /// <summary>
        /// Visits the include call method.
        /// </summary>
        /// <param name="m">The method expression to visit.</param>
        private Expression VisitInclude(MethodCallExpression m) {
            // The include is recorded only when the selector reads a member (x => x.Orders). Any
            // other shape is ignored without error.
            if (KeyOf(m.Arguments[1]) is MemberExpression me) {
                this.selection.Include = this.selection.Include.Add(me.Member.Name);
                return m;
            }
            return m;
        }

        /// <summary>
        /// Visits the then include call method.
        /// </summary>
        /// <param name="m">The method expression to visit.</param>
        private Expression VisitThenInclude(MethodCallExpression m) {
            if (KeyOf(m.Arguments[1]) is MemberExpression me) {
                // Extends the most recent include path with a dot. For example, "Orders" followed
                // by Lines gives "Orders.Lines".
                if (this.selection.Include == null) throw new NotSupportedException($"ThenInclude method call can only appear after Include method call");
                this.selection.Include[this.selection.Include.Length - 1] = string.Join(".", this.selection.Include[this.selection.Include.Length - 1], me.Member.Name);
                return m;
            }
            return m;
        }

        /// <summary>
        /// Visits the order by call method.
        /// </summary>
        /// <param name="m">The method expression to visit.</param>
        private Expression VisitOrderBy(MethodCallExpression m) {
            if (KeyOf(m.Arguments[1]) is MemberExpression me) {
                // Replaces any earlier ordering with a single entry such as "Name ASC".
                this.selection.Order = new[] { me.Member.Name + " ASC" };
                return m;
            }
            return m;
        }

        /// <summary>
        /// Visits the order by descending call method.
        /// </summary>
        /// <param name="m">The method expression to visit.</param>
        private Expression VisitOrderByDescending(MethodCallExpression m) {
            if (KeyOf(m.Arguments[1]) is MemberExpression me) {
                this.selection.Order = new[] { me.Member.Name + " DESC" };
                return m;
            }
            return m;
        }

        /// <summary>
        /// Visits the then by call method.
        /// </summary>
        /// <param name="m">The method expression to visit.</param>
        private Expression VisitThenBy(MethodCallExpression m) {
            if (KeyOf(m.Arguments[1]) is MemberExpression me) {
                // Needs an existing ordering, and appends to the end of it so the order of the
                // sort keys is kept.
                if (this.selection.Order == null) throw new NotSupportedException($"ThenBy method call can only appear after OrderBy or OrderByDescending method call");
                this.selection.Order = this.selection.Order.Add(me.Member.Name);
                return m;
            }
            return m;
        }

        /// <summary>
        /// Visits the then by descending call method.
        /// </summary>
        /// <param name="m">The method expression to visit.</param>
        private Expression VisitThenByDescending(MethodCallExpression m) {
            if (KeyOf(m.Arguments[1]) is MemberExpression me) {
                if (this.selection.Order == null) throw new NotSupportedException($"ThenByDescending method call can only appear after OrderBy or OrderByDescending method call");
                this.selection.Order = this.selection.Order.Add(me.Member.Name + " DESC");
                return m;
            }
            return m;
        }

        /// <summary>
        /// Visits the skip call method.
        /// </summary>
        /// <param name="m">The method expression to visit.</param>
        private Expression VisitSkip(MethodCallExpression m) {
            // Only an int constant is recorded. A value taken from a captured variable is not a
            // ConstantExpression, so it leaves Skip unchanged.
            if (StripQuotes(m.Arguments[1]) is ConstantExpression ve) {
                if (ve.Type == typeof(int)) {
                    this.selection.Skip = (int)ve.Value;
                }
            }
            return m;
        }

        /// <summary>
        /// Visits the take call method.
        /// </summary>
        /// <param name="m">The method expression to visit.</param>
        private Expression VisitTake(MethodCallExpression m) {
            // Same rule as Skip: only an int constant changes Take.
            if (StripQuotes(m.Arguments[1]) is ConstantExpression ve) {
                if (ve.Type == typeof(int)) {
                    this.selection.Take = (int)ve.Value;
                }
            }
            return m;
        }

        /// <summary>
        /// Visits the unary expression.
        /// </summary>
        /// <param name="u">The unary expression to visit.</param>
        protected override Expression VisitUnary(UnaryExpression u) {
            // Only logical negation is supported, written as a "!" prefix. For example, !IsActive
            // becomes "!IsActive". Conversions and other unary nodes throw.
            switch (u.NodeType) {
                case ExpressionType.Not:
                    this.expressionBuilder.Append("!");
                    this.Visit(u.Operand);
                    break;
                default:
                    throw new NotSupportedException(string.Format("The unary operator '{0}' is not supported", u.NodeType));
            }
            return u;
        }

        /// <summary>
        /// Visits the binary expression.
        /// </summary>
        /// <param name="b">The binary expression to visit.</param>
        protected override Expression VisitBinary(BinaryExpression b) {
            // Every binary node is wrapped in parentheses so grouping is explicit in the text. For
            // example, a.A == 1 && a.B == 2 || a.C == 3 becomes "(((A == 1) && (B == 2)) || (C ==
            // 3))".
            this.expressionBuilder.Append("(");
            this.Visit(b.Left);
            switch (b.NodeType) {
                case ExpressionType.AndAlso:
                    this.expressionBuilder.Append(" && ");
                    break;
                case ExpressionType.OrElse:
                    this.expressionBuilder.Append(" || ");
                    break;
                case ExpressionType.And:
                    this.expressionBuilder.Append(" & ");
                    break;
                case ExpressionType.Or:
                    this.expressionBuilder.Append(" | ");
                    break;
                case ExpressionType.Equal:
                    this.expressionBuilder.Append(" == ");
                    break;
                case ExpressionType.NotEqual:
                    this.expressionBuilder.Append(" != ");
                    break;
                case ExpressionType.LessThan:
                    this.expressionBuilder.Append(" < ");
                    break;
                case ExpressionType.LessThanOrEqual:
                    this.expressionBuilder.Append(" <= ");
                    break;
                case ExpressionType.GreaterThan:
                    this.expressionBuilder.Append(" > ");
                    break;
                case ExpressionType.GreaterThanOrEqual:
                    this.expressionBuilder.Append(" >= ");
                    break;
                default:
                    throw new NotSupportedException(string.Format("The binary operator '{0}' is not supported", b.NodeType));
            }
            this.Visit(b.Right);
            this.expressionBuilder.Append(")");
            return b;
        }

        /// <summary>
        /// Visits the new expression.
        /// </summary>
        /// <param name="n">The new expression to visit.</param>
        protected override Expression VisitNew(NewExpression n) {
            // Only Guid construction is accepted, and it is written as Guid(arg). Just the
            // argument count is checked. The argument itself is rendered by the normal visitors.
            switch (n.Type.Name) {
                case nameof(Guid):
                    if (n.Arguments.Count != 1) throw new NotSupportedException(string.Format("The new operator of type {0} requires a single string argument", n.Type));
                    this.expressionBuilder.Append("Guid(");
                    this.Visit(n.Arguments[0]);
                    this.expressionBuilder.Append(")");
                    break;
                default: throw new NotSupportedException(string.Format("The new operator for type {0} is not supported", n.Type));
            }
            return n;
        }

        /// <summary>
        /// Visits the constant expression.
        /// </summary>
        /// <param name="c">The constant expression to visit.</param>
        protected override Expression VisitConstant(ConstantExpression c) {
            // An IQueryable constant is the query source and adds no text.
            if (!(c.Value is IQueryable)) {
                if (c.Value == null) {
                    this.expressionBuilder.Append("null");
                } else if (c.Value is Guid) {
                    // A Guid constant is written in its default string form, in quotes, inside
                    // Guid(...).
                    this.expressionBuilder.Append("Guid(");
                    this.expressionBuilder.Append("\"");
                    this.expressionBuilder.Append(c.Value);
                    this.expressionBuilder.Append("\"");
                    this.expressionBuilder.Append(")");
                } else {
                    switch (System.Type.GetTypeCode(c.Value.GetType())) {
                        case TypeCode.Boolean:
                        this.expressionBuilder.Append(((bool)c.Value) ? "true" : "false");
                            break;
                        case TypeCode.String:
                            // A string is wrapped in double quotes, its backslashes and quotes
                            // escaped with a backslash.
                            this.expressionBuilder.Append("\"");
                            this.expressionBuilder.Append(((string)c.Value).Replace("\\", "\\\\").Replace("\"", "\\\""));
                            this.expressionBuilder.Append("\"");
                            break;
                    // Reference types and structs other than Guid throw. Fractional numbers and
                    // dates are written in the invariant culture; other numbers, chars and enums fall
                    // through to the default case and are written with their ToString form.
                    case TypeCode.Object:
                        throw new System.NotSupportedException(string.Format("The constant for '{0}' is not supported", c.Value));
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        this.expressionBuilder.Append(Convert.ToString(c.Value, System.Globalization.CultureInfo.InvariantCulture));
                            break;
                    case TypeCode.DateTime:
                        // A date is written in quotes, in a culture-free form that the receiving parser reads.
                        this.expressionBuilder.Append("\"" + ((DateTime)c.Value).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture) + "\"");
                        break;
                    default:
                        this.expressionBuilder.Append(c.Value);
                            break;
                    }
                }
            }
            return c;
        }

        /// <summary>
        /// Visits the member expression.
        /// </summary>
        /// <param name="m">The member expression to visit.</param>
        protected override Expression VisitMember(MemberExpression m) {
            // Only a member read directly off the lambda parameter is written, as its bare name.
            // For example, s.Age becomes "Age". Nested paths such as s.A.B and captured variables
            // throw.
            if ((m.Expression != null) && (m.Expression.NodeType == ExpressionType.Parameter)) {
                this.expressionBuilder.Append(m.Member.Name);
                return m;
            }

            throw new NotSupportedException(string.Format("The member '{0}' is not supported", m.Member.Name));
        }
    }
}
