using System.Threading;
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
            // Reads up to '}'; the name ends at '@' or '(', where its options start. An
            // unterminated or empty expression is returned as literal text with its opening brace.
            var exprValue = parser.ReadToEnd('}');
            if (!parser.HasMoreData || exprValue.Length == 0) return "{" + exprValue;

            // Consumes the closing brace; the expression compiler reads the name and options.
            parser.Read();

            var expr = VariableExpression.Compile(exprValue);
            // Context values are looked up by the resolver too, which also formats them.
            var value = await parser.ResolveVariableValueAsync(expr.Name, expr.Options, parser.Variables, cancellationToken);
            // An unresolved name outputs just "{" and parsing resumes after it, leaving the rest
            // of the placeholder as literal text.
            if (value is null) { parser.GoBack(exprValue.Length + 1); return "{"; }

            // Setting this flag causes ReplaceAsync to run another pass.
            parser.HadVariables = true;
            expr.ProcessExtractions(value, parser.Variables);
            return value.ToString() ?? "";
        }
    }
}
