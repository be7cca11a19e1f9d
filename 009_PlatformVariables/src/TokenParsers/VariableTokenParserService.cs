using System.Threading;
using Platform.Extensions;
using Platform.Variables;
using Platform.Variables.Models;
using Platform.DependencyInjection;

namespace Platform.Variables.TokenParsers
{
    [Singleton,ServiceAlias<ITokenParserService>]
    internal class VariableTokenParserService : ITokenParserService
    {
        public async Task<string> ParseTokenAsync(char c, TextParserContext parser, CancellationToken cancellationToken)
        {
            return c == '{' ? await ParseVariableTokenAsync(parser, cancellationToken) : null;
        }

        public async Task<string> ParseVariableTokenAsync(TextParserContext parser, CancellationToken cancellationToken)
        {
            // Reads up to '}', '@' or '('. An unterminated or empty expression is returned as
            // literal text with its opening brace.
            var exprValue = parser.ReadToEnd('}', '@', '(');
            if (!parser.HasMoreData || exprValue.Length == 0) return "{" + exprValue;

            // Steps back so the terminator stays in place for the expression compiler.
            parser.GoBack();

            var expr = VariableExpression.Compile(exprValue);
            if (!parser.Variables.TryGetValue<object>(expr.Name, out var value))
                value = await parser.ResolveVariableValueAsync(expr.Name, expr.Options, parser.Variables, cancellationToken);
            // An unresolved name outputs just "{" and parsing resumes after it, leaving the rest
            // of the placeholder as literal text.
            if (value is null) return "{";

            // Setting this flag causes ReplaceAsync to run another pass.
            parser.HadVariables = true;
            expr.ProcessExtractions(value, parser.Variables);
            return value.ToString() ?? "";
        }
    }
}
