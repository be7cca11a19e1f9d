/*
 * Contract for turning a variable name and its options, together with the shared context, into
 * expression text, asynchronously and possibly null.
 */
using Platform.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services
{
    public interface IVariableParsingService
    {
        public Task<string?> GetExpressionAsync(string name, Dictionary<string, string> options, VariableReplacementContext context, CancellationToken cancellationToken);
    }
}
