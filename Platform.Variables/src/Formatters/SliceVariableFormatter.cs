/*
 * Cuts a string value during formatting. The optional "skip" option drops leading characters, then
 * the optional "take" option keeps at most that many of the rest. Non-string values, and options
 * that are unparsable or out of range, leave the value unchanged.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Platform.Variables.Models;

namespace Platform.Variables.Formatters
{
    internal class SliceVariableFormatter : VariableFormattingBase
    {

        public override Task<object> FormatValueAsync (string name, object value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
        {
            if (value is not string text)
            {
                return Task.FromResult<object>(value);
            }
            var result = text;

            // A skip equal to the length gives an empty string. For "abcdef", skip 2 gives "cdef",
            // then take 3 gives "cde".
            if(options.TryGetValue("skip", out var skipstr) && int.TryParse(skipstr, out var skipindex) && skipindex >= 0 && text.Length >= skipindex)
            {
                result = result[skipindex..];
            }

            if (options.TryGetValue("take", out var takestr) && int.TryParse(takestr, out var takeindex) && takeindex >= 0 && result.Length > takeindex)
            {
                result = result[..takeindex];
            }
            return Task.FromResult<object>(result);
        }
    }
}
