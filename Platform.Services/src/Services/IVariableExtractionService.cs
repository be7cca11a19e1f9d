/*
 * Defines text replacement over a source string, with overloads that build the
 * VariableReplacementContext for the caller.
 */
using Platform.Models;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services
{
    public interface IVariableExtractionService
    {
        public Task<string?> ReplaceAsync(string source, VariableReplacementContext context, CancellationToken cancellationToken);

        /// <summary>
        /// Default interface members like this one can be called only through an
        /// IVariableExtractionService reference, not through a variable of the implementing class.
        /// </summary>
        public Task<string?> ReplaceAsync(string source, CancellationToken cancellationToken)
        {
            return this.ReplaceAsync(source, new VariableReplacementContext(), cancellationToken);
        }

        public Task<string?> ReplaceVariablesAsync(string source, IVariableService service, CancellationToken cancellationToken)
        {
            // The service list is stored with the indexer under
            // typeof(IEnumerable<IVariableService>) rather than passed to the constructor, which
            // would key it by the array's runtime type; this way both overloads share one key.
            return this.ReplaceAsync(source, new VariableReplacementContext()
            {
                [typeof(IEnumerable<IVariableService>)] = new[] { service },
            }, cancellationToken);
        }

        public Task<string?> ReplaceVariablesAsync(string source, IEnumerable<IVariableService> services, CancellationToken cancellationToken)
        {
            return this.ReplaceAsync(source, new VariableReplacementContext()
            {
                [typeof(IEnumerable<IVariableService>)] = services,
            }, cancellationToken);
        }
    }
}
