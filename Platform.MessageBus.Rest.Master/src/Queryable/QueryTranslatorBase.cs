/*
 * Renders an expression tree into C#-like filter text built up in Result. Members of the lambda
 * parameter print as bare names, constants as literals, binary operators as their C# symbols
 * inside parentheses, Not as "!", instance calls as Target.Method(args) and new Guid(s) as
 * Guid(s). Any other node throws NotSupportedException, so a predicate either translates fully or
 * fails. Result is never cleared, so each instance translates one expression.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Text;

namespace Platform.MessageBus.Rest.Queryable
{
	public class QueryTranslatorBase : ExpressionVisitor
	{
		public StringBuilder Result = new StringBuilder();

		public string Translate(Expression expression)
		{
			base.Visit(expression);
			return this.Result.ToString();
		}

		protected virtual Expression StripQuotes(Expression e)
		{
			while (e.NodeType == ExpressionType.Quote)
				e = ((UnaryExpression)e).Operand;

			return e;
		}

		/// <summary>
		/// Prints target, dot, name and argument list: x =&gt; x.Name.StartsWith("a") becomes
		/// Name.StartsWith("a").
		/// </summary>
		protected override Expression VisitMethodCall(MethodCallExpression m)
		{
			this.Visit(m.Object);
			this.Result.Append(".");
			this.Result.Append(m.Method.Name);
			this.Result.Append("(");

			foreach (Expression argument in m.Arguments)
			{
				Visit(argument);

				// A comma goes between arguments, none after the last; the position is found with
				// IndexOf.
				if (m.Arguments.IndexOf(argument) != (m.Arguments.Count - 1))
				{
					this.Result.Append(", ");
				}
			}

			this.Result.Append(")");

			return m;
		}

		protected override Expression VisitUnary(UnaryExpression u)
		{
			// Only logical Not is rendered; any other unary node, including the Convert that
			// comparisons on nullable members produce, throws.
			switch (u.NodeType)
			{
				case ExpressionType.Not:
					this.Result.Append("!");
					this.Visit(u.Operand);
					break;
				default:
					throw new NotSupportedException(string.Format("The unary operator '{0}' is not supported", u.NodeType));
			}

			return u;
		}

		protected override Expression VisitBinary(BinaryExpression b)
		{
			// Each binary node is parenthesised, so x.A == 1 && x.B becomes "((A == 1) && B)" and
			// precedence survives in the text.
			this.Result.Append("(");
			this.Visit(b.Left);

			switch (b.NodeType)
			{
				case ExpressionType.AndAlso:
					this.Result.Append(" && ");
					break;
				case ExpressionType.OrElse:
					this.Result.Append(" || ");
					break;
				case ExpressionType.And:
					this.Result.Append(" & ");
					break;
				case ExpressionType.Or:
					this.Result.Append(" | ");
					break;
				case ExpressionType.Equal:
					this.Result.Append(" == ");
					break;
				case ExpressionType.NotEqual:
					this.Result.Append(" != ");
					break;
				case ExpressionType.LessThan:
					this.Result.Append(" < ");
					break;
				case ExpressionType.LessThanOrEqual:
					this.Result.Append(" <= ");
					break;
				case ExpressionType.GreaterThan:
					this.Result.Append(" > ");
					break;
				case ExpressionType.GreaterThanOrEqual:
					this.Result.Append(" >= ");
					break;
				default:
					throw new NotSupportedException(string.Format("The binary operator '{0}' is not supported", b.NodeType));
			}

			this.Visit(b.Right);
			this.Result.Append(")");

			return b;
		}

		protected override Expression VisitNew(NewExpression n)
		{
			// Matched by short type name only; exactly one argument is required, which
			// VisitConstant renders in quotes for a string.
			if (n.Type.Name == "Guid")
			{
				if (n.Arguments.Count != 1)
					throw new NotSupportedException(string.Format("The new operator of type {0} requires a single string argument", n.Type));

				this.Result.Append("Guid(");
				Visit(n.Arguments[0]);
				this.Result.Append(")");
			}
			else
			{
				throw new NotSupportedException(string.Format("The new operator for type {0} is not supported", n.Type));
			}

			return n;
		}

		protected override Expression VisitConstant(ConstantExpression c)
		{
			// Queryable constants, such as a query's root source, produce no text.
			if (c.Value is IQueryable == false)
			{
				if (c.Value == null)
					Result.Append("null");
				else if (c.Value is Guid)
				{
					Result.Append("Guid(");
					Result.Append("\"");
					Result.Append(c.Value);
					Result.Append("\"");
					Result.Append(")");
				}
				else
				{
					switch (Type.GetTypeCode(c.Value.GetType()))
					{
						case TypeCode.Boolean:
							Result.Append(((bool)c.Value) ? "true" : "false");
							break;
						case TypeCode.String:
							// String contents are inserted between quotes, their backslashes and
							// quotes escaped with a backslash.
							Result.Append("\"");
							Result.Append(((string)c.Value).Replace("\\", "\\\\").Replace("\"", "\\\""));
							Result.Append("\"");
							break;
						// Guid is tested above because its TypeCode is Object and would otherwise
						// land in this throwing case.
						case TypeCode.Object:
							throw new NotSupportedException(string.Format("The constant for '{0}' is not supported", c.Value));
						case TypeCode.Single:
						case TypeCode.Double:
						case TypeCode.Decimal:
							// Fractional numbers use the invariant culture so the decimal separator is always '.'.
							Result.Append(Convert.ToString(c.Value, CultureInfo.InvariantCulture));
							break;
						case TypeCode.DateTime:
							// A date is written in quotes, in a culture-free form that the receiving parser reads.
							Result.Append("\"" + ((DateTime)c.Value).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "\"");
							break;
						default:
							// Other primitives use the current culture's ToString.
							Result.Append(c.Value);
							break;
					}
				}
			}

			return c;
		}

		protected override Expression VisitMember(MemberExpression m)
		{
			// Only members read directly off the lambda parameter print, as bare names: x.Age
			// becomes Age. A captured local is a member on a closure constant, and x.A.B has a
			// member as parent, so both throw.
			if (m.Expression != null && m.Expression.NodeType == ExpressionType.Parameter)
			{
				this.Result.Append(m.Member.Name);
				return m;
			}

			throw new NotSupportedException(string.Format("The member '{0}' is not supported", m.Member.Name));
		}
	}
}
