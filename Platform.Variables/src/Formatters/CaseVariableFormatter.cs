/*
 * Lower-cases or upper-cases a string value when the options hold a lower or upper key, and flags
 * the context as formatted only when the text changed; non-string values, null included, pass
 * through untouched.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Platform.Variables.Models;

namespace Platform.Variables.Formatters;

internal class CaseVariableFormatter : VariableFormattingBase
{
    public override Task<object?> FormatValueAsync(string name, object? value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
    {
        if (value is not string str)
            return Task.FromResult(value);

        string result = str;
        if (options.ContainsKey("l") || options.ContainsKey("Lower"))
        {
            result = str.ToLower();
        }
        // Upper is tested after lower and also works from the original string, so when both keys
        // are present the result is upper-case.
        if (options.ContainsKey("U") || options.ContainsKey("Upper"))
        {
            result = str.ToUpper();
        }
        if (result != str)
            context.SetEntry(VariableFormattingBase.ValueFormatted, true);
        return Task.FromResult((object?)result);
    }
}
