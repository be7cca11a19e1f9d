/*
 * Contract for a variable source: GetValueAsync must be implemented, while FormatValueAsync by
 * default returns the value unchanged, so sources that need no formatting can leave it out.
 */
using Platform.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services
{
    public interface IVariableService
    {
        public Task<string?> GetValueAsync(string name, Dictionary<string, string> format, VariableReplacementContext context, CancellationToken cancellationToken);

        public Task<string?> FormatValueAsync(string name, string value, Dictionary<string, string> format, VariableReplacementContext context, CancellationToken cancellationToken)
        {
            return Task.FromResult<string?>(value);
        }
    }
}
