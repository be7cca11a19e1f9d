/*
 * Walks a chain of LINQ method calls and records each supported call in a
 * MessageBusEntityQuerySelection: Where bodies become filter text through QueryTranslatorWhere,
 * OrderBy and ThenBy calls become "Name ASC" or "Name DESC" entries, Include and ThenInclude
 * become dotted paths, and Skip and Take become integers. VisitMethodCall descends into the first
 * argument before handling the current call, so calls are applied in source order, innermost
 * first. Every other expression kind that reaches the visitor throws NotSupportedException.
 */
using System.Linq.Expressions;

namespace Platform.MessageBus.Rest.Queryable
{
	public class QueryTranslator : ExpressionVisitor
	{
		/// <summary>
		/// Shared by all the Visit helpers below and never cleared, so a second Translate on the
		/// same instance adds to the earlier selection.
		/// </summary>
		private MessageBusEntityQuerySelection Result = new MessageBusEntityQuerySelection();

		/// <summary>
		/// The expression must be the method-call chain itself; a bare root constant would reach
		/// the throwing VisitConstant override.
		/// </summary>
		public MessageBusEntityQuerySelection Translate(Expression expression)
		{
			base.Visit(expression);

			return this.Result;
		}

		/// <summary>
		/// Lambdas passed to Queryable methods arrive wrapped in Quote nodes; unwrapping them
		/// exposes the LambdaExpression the helpers test for, and leaves other nodes unchanged.
		/// </summary>
		protected Expression StripQuotes(Expression e)
		{
			while (e.NodeType == ExpressionType.Quote)
				e = ((UnaryExpression)e).Operand;

			return e;
		}

		protected override Expression VisitMethodCall(MethodCallExpression m)
		{
			// Recursing straight into Arguments[0], not through Visit, handles
			// q.Where(...).OrderBy(...) as Where then OrderBy, and never visits the root source
			// constant or the lambda arguments, which would hit the throwing overrides.
			if (m.Arguments.Count > 0)
				if (m.Arguments[0] is MethodCallExpression mce)
					VisitMethodCall(mce);

			// Calls from other types, and unmatched names such as Select, return untouched and add
			// nothing to the selection.
			if (m.Method.DeclaringType == typeof(System.Linq.Queryable))
			{
				switch (m.Method.Name)
				{
					case "Where":
						return this.VisitWhere(m);
					case "OrderBy":
						return this.VisitOrderBy(m);
					case "OrderByDescending":
						return this.VisitOrderByDescending(m);
					case "ThenBy":
						return this.VisitThenBy(m);
					case "ThenByDescending":
						return this.VisitThenByDescending(m);
					case "Skip":
						return this.VisitSkip(m);
					case "Take":
						return this.VisitTake(m);
				}
			}
			else if (m.Method.DeclaringType == typeof(QueryExtensions))
			{
				switch (m.Method.Name)
				{
					case "Include":
						return this.VisitInclude(m);
					case "ThenInclude":
						return this.VisitThenInclude(m);
				}
			}

			return m;
		}

		private Expression VisitWhere(MethodCallExpression m)
		{
			LambdaExpression lambda = (LambdaExpression)this.StripQuotes(m.Arguments[1]);
			QueryTranslatorWhere translator = new QueryTranslatorWhere();
			string sqlWhereClause = translator.Translate(lambda.Body);

			// Repeated Where calls are joined with &&: Where(x => x.A == 1) then Where(x => x.B)
			// gives "((A == 1)) && (B)".
			if (this.Result.Where != null)
				this.Result.Where = $"({this.Result.Where}) && ({sqlWhereClause})";
			else
				this.Result.Where = sqlWhereClause;

			return m;
		}

		private Expression VisitInclude(MethodCallExpression m)
		{
			// Only a plain member access as the lambda body is accepted, and only that member's
			// name is stored.
			if (this.StripQuotes(m.Arguments[1]) is not LambdaExpression { Body: MemberExpression member })
				throw new NotSupportedException("Include method requires a member expression");

			this.Result.Include = this.Result.Include.Add(member.Member.Name);

			return m;
		}

		private Expression VisitThenInclude(MethodCallExpression m)
		{
			if (this.StripQuotes(m.Arguments[1]) is not LambdaExpression { Body: MemberExpression member })
				throw new NotSupportedException("ThenInclude method requires a member expression");

			// ThenInclude extends the latest Include entry: Include(x => x.Order) followed by
			// ThenInclude(x => x.Lines) turns "Order" into "Order.Lines".
			if (this.Result.Include == null)
				throw new NotSupportedException("ThenInclude method call can only appear after Include method call");

			this.Result.Include[this.Result.Include.Length - 1] = string.Join(".", this.Result.Include[this.Result.Include.Length - 1], member.Member.Name);

			return m;
		}

		private Expression VisitOrderBy(MethodCallExpression m)
		{
			if (this.StripQuotes(m.Arguments[1]) is not LambdaExpression { Body: MemberExpression member })
				throw new NotSupportedException("OrderBy method requires a member expression");

			// OrderBy replaces any earlier ordering with one entry, so only the last OrderBy and
			// the ThenBy calls after it count.
			this.Result.Order = new string[] { member.Member.Name + " ASC" };

			return m;
		}

		private Expression VisitOrderByDescending(MethodCallExpression m)
		{
			if (this.StripQuotes(m.Arguments[1]) is not LambdaExpression { Body: MemberExpression member })
				throw new NotSupportedException("OrderByDescending method requires a member expression");

			// Same replacement as OrderBy, with a descending direction.
			this.Result.Order = new string[] { member.Member.Name + " DESC" };

			return m;
		}

		private Expression VisitThenBy(MethodCallExpression m)
		{
			if (this.StripQuotes(m.Arguments[1]) is not LambdaExpression { Body: MemberExpression member })
				throw new NotSupportedException("ThenBy method requires a member expression");

			if (this.Result.Order == null)
				throw new NotSupportedException("ThenBy method call can only appear after OrderBy or OrderByDescending method call");

			// Appends after the existing ordering: OrderBy(x => x.Name).ThenByDescending(x =>
			// x.Date) yields the entries "Name ASC" then "Date DESC".
			this.Result.Order = this.Result.Order.Add(member.Member.Name + " ASC");

			return m;
		}

		private Expression VisitThenByDescending(MethodCallExpression m)
		{
			if (this.StripQuotes(m.Arguments[1]) is not LambdaExpression { Body: MemberExpression member })
				throw new NotSupportedException("ThenByDescending method requires a member expression");

			if (this.Result.Order == null)
				throw new NotSupportedException("ThenByDescending method call can only appear after OrderBy or OrderByDescending method call");

			this.Result.Order = this.Result.Order.Add(member.Member.Name + " DESC");

			return m;
		}

		private Expression VisitSkip(MethodCallExpression m)
		{
			// Queryable.Skip wraps its count in a ConstantExpression, which is what this check
			// expects; a later Skip overwrites an earlier one.
			if (this.StripQuotes(m.Arguments[1]) is not ConstantExpression size || size.Type != typeof(int))
				throw new NotSupportedException("Skip method requires a constant int expression");

			this.Result.Skip = (int)size.Value;

			return m;
		}

		private Expression VisitTake(MethodCallExpression m)
		{
			// As with Skip, the count is a constant and the last Take wins; CountAsync's Take(0)
			// sets it to 0.
			if (this.StripQuotes(m.Arguments[1]) is not ConstantExpression size || size.Type != typeof(int))
				throw new NotSupportedException("Take method requires a constant int expression");

			this.Result.Take = (int)size.Value;

			return m;
		}

		/// <summary>
		/// Every override from here on throws, so only the method calls handled above can be
		/// translated; any other node reached through Visit ends translation with
		/// NotSupportedException.
		/// </summary>
		protected override Expression VisitBinary(BinaryExpression node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitBlock(BlockExpression node)
		{
			throw new NotSupportedException();
		}

		protected override CatchBlock VisitCatchBlock(CatchBlock node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitConditional(ConditionalExpression node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitConstant(ConstantExpression node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitDebugInfo(DebugInfoExpression node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitDefault(DefaultExpression node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitDynamic(DynamicExpression node)
		{
			throw new NotSupportedException();
		}

		protected override ElementInit VisitElementInit(ElementInit node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitExtension(Expression node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitGoto(GotoExpression node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitIndex(IndexExpression node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitInvocation(InvocationExpression node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitLambda<T>(Expression<T> node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitMember(MemberExpression node)
		{
			throw new NotSupportedException();
		}

		protected override MemberAssignment VisitMemberAssignment(MemberAssignment node)
		{
			throw new NotSupportedException();
		}

		protected override MemberBinding VisitMemberBinding(MemberBinding node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitMemberInit(MemberInitExpression node)
		{
			throw new NotSupportedException();
		}

		protected override MemberListBinding VisitMemberListBinding(MemberListBinding node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitRuntimeVariables(RuntimeVariablesExpression node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitNew(NewExpression node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitParameter(ParameterExpression node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitTypeBinary(TypeBinaryExpression node)
		{
			throw new NotSupportedException();
		}

		protected override Expression VisitUnary(UnaryExpression node)
		{
			throw new NotSupportedException();
		}
	}
}
