/*
 * Contract with two directions: GetValueAsync turns a raw value into its working value, and
 * FormatValueAsync turns a value into output, each steered by a name-to-text options map and the
 * VariablesContext.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Platform.Variables.Models;

namespace Platform.Variables
{
    public interface IVariableFormattingService
    {
        Task<object> GetValueAsync(string name, object value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken);
        Task<object> FormatValueAsync(string name, object value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken);
    }
}
