/*
 * Contract for a step that rewrites a variable's already-obtained text using its name, its options
 * and the shared context.
 */
using Platform.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services
{
    public interface IVariableFormattingService
    {
        public Task<string?> FormatValueAsync(string name, string value, Dictionary<string, string> options, VariableReplacementContext context, CancellationToken cancellationToken);
    }
}
