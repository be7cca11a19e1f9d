/*
 * Contract for producing the value of a named variable from a VariablesContext, steered by an
 * options map.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Platform.Variables.Models;

namespace Platform.Variables
{
    public interface IVariableResolvingService
    {
        Task<object> ResolveValueAsync (string name, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken);
    }
}
