/*
 * Shape of the resolving callback to which TextParserContext forwards its
 * ResolveVariableValueAsync calls.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Variables.Models
{
    delegate Task<object> ProcessVariableValueAsyncCallback(string source, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken);
}
