/*
 * Expands brace-delimited expressions in a string, such as {name}, {name;U} or {name?yes:no}, into
 * values looked up from a context and from variable services. The interface's convenience
 * overloads all lead into one ReplaceAsync. Per-call variable services are stored in the context
 * under the IEnumerable<IVariableService> type key, and the lookup reads them ahead of the
 * injected ones. Each pass hands every '{' to a recursive parser whose methods share one cursor,
 * each consuming only its own characters and leaving delimiters to its caller. Resolved values
 * then pass through service formatting, every formatting service and the built-in case and format
 * options.
 */
namespace Platform.Services
{
    using Microsoft.Extensions.Logging;
    using Platform.DependencyInjection;
    using Platform.Logging;
    using Platform.Models;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Variable service
    /// </summary>
    public interface IVariableReplacementService
    {
        /// <summary>
        /// Replace variables
        /// </summary>
        /// <param name="source">The source</param>
        /// <param name="context">The context</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The string task</returns>
        Task<string> ReplaceAsync(string source, VariableReplacementContext context, CancellationToken cancellationToken);

        /// <summary>
        /// Replace variables
        /// </summary>
        /// <param name="source">The source</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The string task</returns>
        public Task<string> ReplaceAsync(string source, CancellationToken cancellationToken) => ReplaceAsync(source, new VariableReplacementContext(), cancellationToken);

        /// <summary>
        /// Replace variables
        /// </summary>
        /// <param name="source">The source</param>
        /// <param name="service">The service</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The string task</returns>
        public Task<string> ReplaceVariablesAsync(string source, IVariableService service, CancellationToken cancellationToken) => ReplaceAsync(source, new VariableReplacementContext { [typeof(IEnumerable<IVariableService>)] = new[] { service } }, cancellationToken);

        /// <summary>
        /// Replace variables
        /// </summary>
        /// <param name="source">The source</param>
        /// <param name="services">The services</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The string task</returns>
        public Task<string> ReplaceVariablesAsync(string source, IEnumerable<IVariableService> services, CancellationToken cancellationToken) => ReplaceAsync(source, new VariableReplacementContext { [typeof(IEnumerable<IVariableService>)] = services }, cancellationToken);
    }

    /// <summary>
    /// Each call builds its own ExpressionParserContext, and the fields are set only in the
    /// constructor, so one shared instance carries no state between calls.
    /// </summary>
    [Singleton(typeof(IVariableReplacementService))]
    internal class VariableReplacementService : IVariableReplacementService
    {
        /// <summary>
        /// Caps the number of whole-text passes, so a value that keeps producing new braces stops
        /// after 100 passes with the text as it then stands.
        /// </summary>
        private const int MaxNestingLevel = 100;

        private readonly ILogger Logger;
        /// <summary>
        /// Injected variable sources, asked in enumeration order only after the context's own
        /// values and any per-call services have returned null.
        /// </summary>
        private readonly IEnumerable<IVariableService> VariableServices;
        /// <summary>
        /// Applied to every resolved value in turn, each receiving the previous one's output.
        /// </summary>
        private readonly IEnumerable<IVariableFormattingService> FormattingServices;

        /// <summary>
        /// Initializes an instance of the <see cref="VariableReplacementService"/> class.
        /// </summary>
        /// <param name="logger">The logger</param>
        /// <param name="variableServices">The variable services</param>
        /// <param name="formattingServices">THe formatting services</param>
        public VariableReplacementService(ILogger<VariableReplacementService> logger, IEnumerable<IVariableService> variableServices, IEnumerable<IVariableFormattingService> formattingServices)
        {
            Logger = logger;
            VariableServices = variableServices;
            FormattingServices = formattingServices;
        }

        /// <summary>
        /// Replaces variables within a string
        /// </summary>
        /// <param name="source">The source</param>
        /// <param name="context">The context</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The replaced values</returns>
        public async Task<string> ReplaceAsync(string source, VariableReplacementContext context, CancellationToken cancellationToken)
        {
            // A null source gives null rather than an empty string.
            if (source == null)
                return null;

            // Each pass replaces the source with its output, so braces produced by a substituted
            // value are expanded on the next pass; if a is "{b}" and b is "x", "{a}" becomes "{b}"
            // after pass one, "x" after pass two, and pass three finds no brace and returns it.
            for (var nesting = 0; nesting < MaxNestingLevel; nesting++)
                try
                {
                    // Set for every '{', even one that resolves to nothing, so at least one more
                    // pass follows any expansion.
                    var found = false;
                    // A fresh cursor for each pass, with Index at 0 and Result empty.
                    var parser = new ExpressionParserContext(source, context);
                    while (parser.Index < parser.Source.Length)
                    {
                        var c = parser.Source[parser.Index++];
                        // Only '{' is special at this level; a stray '}' or any other character is
                        // copied as is.
                        if (c == '{')
                        {
                            // The nested parser starts after the '{' and consumes through its
                            // closing '}'; an unknown variable yields null, so the whole
                            // expression drops out of the output.
                            var v = await ParseVariableExpressionAsync(parser, cancellationToken);
                            if (v != null)
                                parser.Result.Append(v);
                            found = true;
                        }
                        else parser.Result.Append(c);
                    }

                    source = parser.Result.ToString();
                    // A pass that met no brace has changed nothing, so its output is final.
                    if (!found)
                        return source;
                }
                catch (Exception ex)
                {
                    // Cancellation leaves as an exception instead of being logged; any other
                    // failure is logged and the next pass starts from the source as it stood
                    // before the failing pass.
                    cancellationToken.ThrowIfCancellationRequested();
                    Logger.Error(ex, $"Replace Variables run failed '{source}'");
                }

            // Reached only after 100 passes without a brace-free result.
            Logger.Error($"Replace Variables maximum nesting reached '{source}'");
            return source;
        }

        /// <summary>
        /// Parses one expression from after its '{' through the closing '}', or to the end of the
        /// text if none. Plain characters build the variable name, and nested braces and quoted
        /// strings are evaluated into it, so "{user_{kind}}" looks up a name built from kind's
        /// value.
        /// </summary>
        private async Task<string> ParseVariableExpressionAsync(ExpressionParserContext parser, CancellationToken cancellationToken)
        {
            // Stays null for a plain lookup; after the first '?' or ':' it holds whether the text
            // read so far resolved to a non-blank value, which decides which branches are kept.
            bool? condition = null;
            var result = new StringBuilder();
            var formatting = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            while (parser.Index < parser.Source.Length)
            {
                var c = parser.Source[parser.Index++];
                if (c == '}')
                    break;

                if (c == '{')
                {
                    var v = await this.ParseVariableExpressionAsync(parser, cancellationToken);
                    if (v != null)
                        result.Append(v);
                    continue;
                }

                if (c == '"')
                {
                    var v = this.ParseQuotedString(parser);
                    if (v != null)
                        result.Append(v);
                    continue;
                }

                if (c == ';')
                {
                    // The options end at the closing '}', which ParseFormattingExpressionAsync
                    // leaves unread, so the next iteration reads it and ends the loop; the new
                    // dictionary replaces any earlier one.
                    formatting = await this.ParseFormattingExpressionAsync(parser, cancellationToken);
                    continue;
                }

                if (c == '?')
                {
                    // The text so far names the condition variable, resolved with any options
                    // already parsed; "{name?Hi :Guest}" gives "Hi " when name is non-blank and
                    // "Guest" otherwise.
                    if (condition == null)
                    {
                        condition = await this.ParseConditionAsync(result.ToString(), formatting, parser, cancellationToken);
                        // Clearing the name lets result collect only the kept branch text.
                        result.Clear();
                    }
                    // The branch value stops before the next '}', ';', ':' or '?', and it is
                    // parsed even when discarded so the cursor moves past it.
                    var v = await this.ParseValueExpressionAsync(parser, cancellationToken);
                    if (condition.Value && v != null)
                        result.Append(v);
                    continue;
                }

                if (c == ':')
                {
                    if (condition == null)
                    {
                        condition = await this.ParseConditionAsync(result.ToString(), formatting, parser, cancellationToken);
                        result.Clear();
                    }
                    var v = await this.ParseValueExpressionAsync(parser, cancellationToken);
                    // A ':' without a preceding '?' tests the text before it, so
                    // "{nick:anonymous}" gives "anonymous" when nick is blank and an empty string
                    // otherwise.
                    if (!condition.Value && v != null)
                        result.Append(v);
                    continue;
                }

                result.Append(c);
            }

            // A conditional expression returns its kept branch text, possibly empty; only a plain
            // expression is looked up as a variable.
            if (condition.HasValue)
                return result.ToString();
            return await GetVariableValueAsync(result.ToString(), formatting, parser.Context, cancellationToken);
        }

        /// <summary>
        /// A condition holds when the named variable resolves to something other than null, empty
        /// or whitespace.
        /// </summary>
        private async Task<bool> ParseConditionAsync(string expression, Dictionary<string, string> options, ExpressionParserContext parser, CancellationToken cancellationToken)
            => !String.IsNullOrWhiteSpace(await this.GetVariableValueAsync(expression, options, parser.Context, cancellationToken));

        /// <summary>
        /// Reads name=value pairs split by ';' up to, but not including, the closing '}'. A name
        /// without '=' is stored with a null value, which the ContainsKey checks still count;
        /// ;format="HH:mm";U gives format=HH:mm and U=null. Keys ignore case and a repeated name
        /// keeps its last value.
        /// </summary>
        private async Task<Dictionary<string, string>> ParseFormattingExpressionAsync(ExpressionParserContext parser, CancellationToken cancellationToken)
        {
            var name = new StringBuilder();
            string value = null;
            var formatting = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            while (parser.Index < parser.Source.Length)
            {
                var c = parser.Source[parser.Index];
                if (c == '}')
                    break;

                parser.Index++;
                if (c == '=')
                {
                    // The value may hold nested expressions and quoted text and ends before the
                    // next unquoted ';', ':', '?' or '}', so a value containing ':' must be
                    // quoted.
                    value = await this.ParseValueExpressionAsync(parser, cancellationToken);
                }
                else if (c == ';')
                {
                    // Empty names, as from ";;", are dropped.
                    if (name.Length > 0)
                        formatting[name.ToString()] = value;
                    name = new StringBuilder();
                    value = null;
                }
                else name.Append(c);
            }

            // Stores the last pair, which has no trailing ';'.
            if (name.Length > 0)
                formatting[name.ToString()] = value;
            return formatting;
        }

        /// <summary>
        /// Collects text up to an unquoted delimiter and leaves that delimiter for the caller;
        /// quoting lets delimiters through, so a quoted a:b yields a:b.
        /// </summary>
        private async Task<string> ParseValueExpressionAsync(ExpressionParserContext parser, CancellationToken cancellationToken)
        {
            var value = new StringBuilder();
            while (parser.Index < parser.Source.Length)
            {
                var c = parser.Source[parser.Index];
                if (c == '}' || c == ';' || c == ':' || c == '?')
                    break;

                parser.Index++;
                if (c == '{')
                {
                    var v = await ParseVariableExpressionAsync(parser, cancellationToken);
                    if (v != null)
                        value.Append(v);
                    continue;
                }

                if (c == '"')
                {
                    value.Append(this.ParseQuotedString(parser));
                    continue;
                }
                
                value.Append(c);
            }

            return value.ToString();
        }

        /// <summary>
        /// Called after the opening quote and consumes the closing one. A backslash makes the next
        /// character literal, so \" and \\ give a quote and a backslash; an unterminated string
        /// takes the rest of the text.
        /// </summary>
        private string ParseQuotedString(ExpressionParserContext parser)
        {
            var escaped = false;
            var value = new StringBuilder();
            while (parser.Index < parser.Source.Length)
            {
                var c = parser.Source[parser.Index++];
                if (escaped)
                {
                    value.Append(c);
                    escaped = false;
                    continue;
                }

                if (c == '"')
                    return value.ToString();

                if (c == '\\')
                    escaped = true;
                else value.Append(c);
            }

            return value.ToString();
        }

        /// <summary>
        /// Tries a value stored in the context under the name, then the services passed for this
        /// call, then the injected services; the first non-null answer is formatted and returned,
        /// and null means the variable is unknown.
        /// </summary>
        private async Task<string> GetVariableValueAsync(string name, Dictionary<string, string> options, VariableReplacementContext context, CancellationToken cancellationToken)
        {
            string value;
            if ((value = context.Get(name)?.ToString()) != null)
                return await this.FormatValueAsync(name, null, value, options, context, cancellationToken);

            var services = context.Get<IEnumerable<IVariableService>>();
            if (services != null)
            {
                foreach (var service in services)
                    if ((value = await service.GetValueAsync(name, options, context, cancellationToken)) != null)
                        return await this.FormatValueAsync(name, service, value, options, context, cancellationToken);
            }

            foreach (var service in VariableServices)
                if ((value = await service.GetValueAsync(name, options, context, cancellationToken)) != null)
                    return await this.FormatValueAsync(name, service, value, options, context, cancellationToken);

            return null;
        }

        /// <summary>
        /// Formatting runs in a fixed order: the resolving service's own step, each formatting
        /// service, then the built-in options.
        /// </summary>
        private async Task<string> FormatValueAsync(string name, IVariableService service, string value, Dictionary<string, string> options, VariableReplacementContext context, CancellationToken cancellationToken)
        {
            if (service != null)
                value = await service.FormatValueAsync(name, value, options, context, cancellationToken);

            foreach (var formattingService in FormattingServices)
                value = await formattingService.FormatValueAsync(name, value, options, context, cancellationToken);

            // Keys ignore case, so l, L and lower all match; when both lower and upper are given,
            // upper wins because it runs last.
            if (options.ContainsKey("l") || options.ContainsKey("Lower"))
                value = value.ToLower();

            if (options.ContainsKey("U") || options.ContainsKey("Upper"))
                value = value.ToUpper();

            // format takes precedence over f, and its text becomes the format part of a composite
            // item, so format=X gives "{0:X}".
            if (options.TryGetValue("format", out var format) || options.TryGetValue("f", out format))
                if (!string.IsNullOrWhiteSpace(format))
                    value = string.Format(@"{0:" + format + "}", value);

            return value;
        }

        /// <summary>
        /// Holds the cursor shared by every parse method in one pass: Source is read at Index,
        /// which each method advances past what it consumes, and Result collects the pass's output
        /// at top level only.
        /// </summary>
        private class ExpressionParserContext
        {
            public StringBuilder Result { get; set; } = new StringBuilder();

            public ExpressionParserContext(string source, VariableReplacementContext context)
            {
                this.Source = source;
                this.Context = context;
            }
            public string Source { get; set; }
            public int Index { get; set; }
            public VariableReplacementContext Context { get; set; }
        }
    }
}
