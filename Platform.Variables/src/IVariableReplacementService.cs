/*
 * Replaces variable references in text. Each convenience overload builds an empty
 * VariablesContext, optionally carrying resolvers, and delegates to the overload that takes a
 * context.
 */
using Platform.Variables.Models;

namespace Platform.Variables
{
    public interface IVariableReplacementService
    {
        Task<string?> ReplaceAsync(string source, VariablesContext context, CancellationToken cancellationToken);

        Task<string?> ReplaceAsync(string source, CancellationToken cancellationToken)
            => ReplaceAsync(source, new VariablesContext(Array.Empty<object>()), cancellationToken);

        /// <summary>
        /// In VariableReplacementService, resolvers passed here are tried after context values and
        /// before the service's injected resolvers, in the order given.
        /// </summary>
        Task<string?> ReplaceVariablesAsync(string source, IVariableResolvingService service, CancellationToken cancellationToken)
            => ReplaceAsync(source, new VariablesContext(Array.Empty<object>()) { Services = new[] { service } }, cancellationToken);

        Task<string?> ReplaceVariablesAsync(string source, IEnumerable<IVariableResolvingService> services, CancellationToken cancellationToken)
            => ReplaceAsync(source, new VariablesContext(Array.Empty<object>()) { Services = services.ToArray() }, cancellationToken);
    }
}
