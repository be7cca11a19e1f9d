/*
 * Contract for testing whether a source string matches an expression, and for extracting values
 * from that source into a VariablesContext.
 */
using System.Threading;
using System.Threading.Tasks;
using Platform.Variables.Models;

namespace Platform.Variables
{
    public interface IVariableExtractionService
    {
        Task<bool> IsMatchAsync(string source, string expression, VariablesContext context, CancellationToken cancellationToken);
        Task ExtractAsync(string source, string expression, VariablesContext context, CancellationToken cancellationToken);
    }
}
