/*
 * Joins all non-null captured values for the variable's name with the delimiter from the "join"
 * option, and flags the context as formatted when that changes the text; a missing or empty
 * delimiter, or fewer than two captured values, leaves the value unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.Variables.Models;

namespace Platform.Variables.Formatters;

internal class JoinVariableFormatter : VariableFormattingBase
{
        public override Task<object?> FormatValueAsync(string name, object? value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
        {
            if( !options.TryGetValue("join", out var delimiter) || delimiter is null || delimiter.Length == 0 )
                return Task.FromResult(value);

            var values = context.GetValues(name);
            if (values.Length < 2)
                return Task.FromResult(value);

            var oldValue = value?.ToString();
            var result = string.Join(delimiter, values.Where(r => r is not null));

            // The comparison is by text: with value "a,b", captures a and b and delimiter ",", the
            // original object is returned and no flag is set.
            if (result == oldValue)
                return Task.FromResult(value);

            context.SetEntry(VariableFormattingBase.ValueFormatted, true);
            return Task.FromResult((object?)result);
        }
}
