using System.Globalization;

namespace Platform.Variables.Models
{
    /// <summary>
    /// Parse delegates: value with pattern, with styles and culture, or text alone.
    /// </summary>
    delegate object ValueParseDelegate(string value, string pattern);

    delegate object NetParseDelegate(string value, string pattern, string styles, CultureInfo culture);

    delegate object DefaultParseDelegate(string value);
}

namespace Platform.Variables.Models
{
    /// <summary>
    /// The state of one parse pass over a text: read position, token parsers, variables and the
    /// callback that resolves variable values.
    /// </summary>
    internal class TextParserContext
    {
        private readonly string Source;
        private readonly ProcessVariableValueAsyncCallback ResolveCallback;
        private int Position;

        public TextParserContext(string source, VariablesContext variables, IEnumerable<ITokenParserService> tokenParsers, ProcessVariableValueAsyncCallback resolveVariableValueAsync)
        {
            Source = source;
            Variables = variables;
            TokenParsers = tokenParsers;
            ResolveCallback = resolveVariableValueAsync;
        }

        public VariablesContext Variables { get; }
        public IEnumerable<ITokenParserService> TokenParsers { get; }

        /// <summary>
        /// Set by a token parser that replaced a variable during this pass.
        /// </summary>
        public bool HadVariables { get; set; }

        public bool HasMoreData => Position < Source.Length;

        public char Read() => Source[Position++];

        public void GoBack(int count = 1) => Position -= count;

        /// <summary>
        /// Reads up to, not including, the first of the given characters outside double quotes;
        /// the read position stays on it, so HasMoreData is false when none was found.
        /// </summary>
        public string ReadToEnd(params char[] chars)
        {
            var start = Position;
            var quoted = false;
            for (; HasMoreData && (quoted || !chars.Contains(Source[Position])); Position++)
            {
                if (Source[Position] == '"') quoted = !quoted;
                else if (quoted && Source[Position] == '\\' && Position + 1 < Source.Length) Position++;
            }
            return Source[start..Position];
        }

        public Task<object> ResolveVariableValueAsync(string name, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
            => ResolveCallback(name, options, context, cancellationToken);
    }
}
