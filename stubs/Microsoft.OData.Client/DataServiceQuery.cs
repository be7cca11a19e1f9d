// Stand-in for Microsoft.OData.Client (not served by NuGet), written from this project's callers (Platform.OpenData's
// DataServiceQueryExtensions): a LINQ query over an entity set that becomes an OData URL ($filter from Where,
// $orderby, $top, $skip, $expand) and runs through its context.
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq.Expressions;

namespace Microsoft.OData.Client;

public class DataServiceQuery<TElement> : IOrderedQueryable<TElement>
{
    private readonly DataServiceContext _context;
    private readonly string _entitySet;
    private readonly IReadOnlyList<string> _expands;

    internal DataServiceQuery(DataServiceContext context, string entitySet) : this(context, entitySet, [], null) { }

    internal DataServiceQuery(DataServiceContext context, string entitySet, IReadOnlyList<string> expands, Expression? expression)
    {
        _context = context;
        _entitySet = entitySet;
        _expands = expands;
        Expression = expression ?? Expression.Constant(this);
        Provider = new DataServiceQueryProvider(context, entitySet, expands);
    }

    public Type ElementType => typeof(TElement);
    public Expression Expression { get; }
    public IQueryProvider Provider { get; }

    /// <summary>The URL of the query, relative to the context's BaseUri.</summary>
    private string RequestUri => ((DataServiceQueryProvider)Provider).Translate(Expression);

    public DataServiceQuery<TElement> Expand(string path) => new(_context, _entitySet, [.. _expands, path], Expression is ConstantExpression ? null : Expression);

    public async Task<IEnumerable<TElement>> ExecuteAsync(CancellationToken cancellationToken = default)
        => new QueryOperationResponse<TElement>(await _context.ExecuteAsync<TElement>(_entitySet, RequestUri, cancellationToken));

    public IEnumerator<TElement> GetEnumerator() => ExecuteAsync().GetAwaiter().GetResult().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// This stub's response holds only the items. The library's response also carries the total count
/// and the continuation link for further pages.
/// </summary>
public class QueryOperationResponse<T>(IReadOnlyList<T> items) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A navigation collection on a client type.</summary>
public class DataServiceCollection<T> : ObservableCollection<T>
{
}

internal class DataServiceQueryProvider(DataServiceContext context, string entitySet, IReadOnlyList<string> expands) : IQueryProvider
{
    public IQueryable<T> CreateQuery<T>(Expression expression) => new DataServiceQuery<T>(context, entitySet, expands, expression);

    public IQueryable CreateQuery(Expression expression)
        => (IQueryable)Activator.CreateInstance(typeof(DataServiceQuery<>).MakeGenericType(GetElementType(expression.Type)),
                                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null,
                                                [context, entitySet, expands, expression], null)!;

    /// <summary>
    /// Single-result operators such as First, Single and Count throw here. The library sends them
    /// to the service.
    /// </summary>
    public T Execute<T>(Expression expression) => throw new NotSupportedException("Run the query with ExecuteAsync (or enumerate it); single-result operators are not sent.");
    public object Execute(Expression expression) => Execute<object>(expression);

    private static Type GetElementType(Type type)
        => type.GetInterfaces().Concat([type]).First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GenericTypeArguments[0];

    public string Translate(Expression expression)
    {
        var filters = new List<string>();
        var orderBy = new List<string>();
        string? top = null, skip = null;
        var calls = new Stack<MethodCallExpression>();
        while (expression is MethodCallExpression call)
        {
            calls.Push(call);
            expression = call.Arguments[0];
        }
        foreach (var call in calls)
        {
            switch (call.Method.Name)
            {
                case "Where":
                    filters.Add(Filter(StripQuotes(call.Arguments[1]).Body));
                    break;
                case "OrderBy" or "ThenBy" or "OrderByDescending" or "ThenByDescending":
                    if (call.Method.Name.StartsWith("OrderBy"))
                        orderBy.Clear();
                    orderBy.Add(Path(StripQuotes(call.Arguments[1]).Body) + (call.Method.Name.EndsWith("Descending") ? " desc" : ""));
                    break;
                case "Take":
                    top = Evaluate(call.Arguments[1])!.ToString();
                    break;
                case "Skip":
                    skip = Evaluate(call.Arguments[1])!.ToString();
                    break;
                default:
                    // In this stub, operators other than Where, the ordering ones, Take and Skip
                    // throw. The library also translates others, such as Select into $select.
                    throw new NotSupportedException($"The query operator {call.Method.Name} is not sent to the service.");
            }
        }

        var options = new List<string>();
        if (filters.Count > 0)
            options.Add("$filter=" + Uri.EscapeDataString(string.Join(" and ", filters.Select(f => filters.Count > 1 ? $"({f})" : f))));
        if (orderBy.Count > 0)
            options.Add("$orderby=" + Uri.EscapeDataString(string.Join(",", orderBy)));
        if (skip != null)
            options.Add("$skip=" + skip);
        if (top != null)
            options.Add("$top=" + top);
        if (expands.Count > 0)
            options.Add("$expand=" + Uri.EscapeDataString(string.Join(",", expands)));
        return options.Count == 0 ? entitySet : $"{entitySet}?{string.Join("&", options)}";
    }

    private static LambdaExpression StripQuotes(Expression expression)
        => (LambdaExpression)(expression is UnaryExpression { NodeType: ExpressionType.Quote } quote ? quote.Operand : expression);

    private static string Filter(Expression expression)
    {
        switch (expression)
        {
            case BinaryExpression binary when Operators.TryGetValue(binary.NodeType, out var op):
                return $"{Operand(binary.Left, binary.NodeType)} {op} {Operand(binary.Right, binary.NodeType)}";
            case UnaryExpression { NodeType: ExpressionType.Not } not:
                return $"not ({Filter(not.Operand)})";
            case UnaryExpression { NodeType: ExpressionType.Convert } convert:
                return Filter(convert.Operand);
            // Here only these five string methods become URL functions. The library also maps
            // others, among them Length, Substring, Trim and date parts such as Year.
            case MethodCallExpression call when call.Object != null && call.Method.DeclaringType == typeof(string)
                                                && call.Method.Name is "Contains" or "StartsWith" or "EndsWith":
                return $"{call.Method.Name.ToLowerInvariant()}({Filter(call.Object)},{Filter(call.Arguments[0])})";
            case MethodCallExpression call when call.Object != null && call.Method.DeclaringType == typeof(string) && call.Method.Name is "ToLower" or "ToUpper":
                return $"{call.Method.Name.ToLowerInvariant()}({Filter(call.Object)})";
            case MemberExpression member when IsParameterPath(member):
                return Path(member);
            default:
                return FormatLiteral(Evaluate(expression));
        }
    }

    private static string Operand(Expression expression, ExpressionType parent)
    {
        var text = Filter(expression);
        return expression is BinaryExpression { NodeType: ExpressionType.AndAlso or ExpressionType.OrElse } && parent != expression.NodeType ? $"({text})" : text;
    }

    private static readonly Dictionary<ExpressionType, string> Operators = new()
    {
        [ExpressionType.Equal] = "eq", [ExpressionType.NotEqual] = "ne",
        [ExpressionType.GreaterThan] = "gt", [ExpressionType.GreaterThanOrEqual] = "ge",
        [ExpressionType.LessThan] = "lt", [ExpressionType.LessThanOrEqual] = "le",
        [ExpressionType.AndAlso] = "and", [ExpressionType.OrElse] = "or",
        [ExpressionType.Add] = "add", [ExpressionType.Subtract] = "sub", [ExpressionType.Multiply] = "mul",
        [ExpressionType.Divide] = "div", [ExpressionType.Modulo] = "mod",
    };

    private static bool IsParameterPath(Expression expression)
    {
        while (expression is MemberExpression member)
            expression = member.Expression!;
        while (expression is UnaryExpression { NodeType: ExpressionType.Convert } convert)
            expression = convert.Operand;
        return expression is ParameterExpression;
    }

    private static string Path(Expression expression)
    {
        while (expression is UnaryExpression { NodeType: ExpressionType.Convert } convert)
            expression = convert.Operand;
        if (expression is not MemberExpression member)
            throw new NotSupportedException($"{expression} is not a property path.");
        var name = member.Member.GetCustomAttributes(typeof(OriginalNameAttribute), false).OfType<OriginalNameAttribute>().FirstOrDefault()?.OriginalName ?? member.Member.Name;
        return member.Expression is ParameterExpression ? name : $"{Path(member.Expression!)}/{name}";
    }

    private static object? Evaluate(Expression expression)
        => expression is ConstantExpression constant ? constant.Value : Expression.Lambda(expression).Compile().DynamicInvoke();

    internal static string FormatLiteral(object? value) => value switch
    {
        null => "null",
        string text => $"'{text.Replace("'", "''")}'",
        bool flag => flag ? "true" : "false",
        Enum item => $"'{item}'",
        DateTime moment => moment.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture),
        DateTimeOffset moment => moment.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
        TimeSpan duration => $"duration'{System.Xml.XmlConvert.ToString(duration)}'",
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()!,
    };
}
