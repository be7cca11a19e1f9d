using System.Globalization;
using Platform.Variables.Models;

namespace Platform.Variables
{
    public abstract partial class VariableParsingBase
    {
        /// <summary>
        /// The pattern that matches the value in any culture ("any" or "platform"); null adds none.
        /// </summary>
        protected abstract Task<string?> GetExpressionForAnyCultureAsync(Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken);

        /// <summary>
        /// The pattern that matches the value as written in the given culture; null adds none.
        /// </summary>
        protected abstract Task<string?> GetExpressionForCultureAsync(CultureInfo culture, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken);
    }
}
