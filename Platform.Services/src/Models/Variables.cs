/*
 * A case-insensitive table of names and values that serves as a simple IVariableService.
 * GetValueAsync renders the stored value as text, and formatting falls back to the interface's
 * pass-through default.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Platform.Services;

namespace Platform.Models
{
    public class Variables
        : Dictionary<string, object?>
        , IVariableService
    {
        public Variables()
            : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        public Task<string?> GetValueAsync(string name, Dictionary<string, string> options, VariableReplacementContext context, CancellationToken cancellationToken)
        {
            var value = default(string);

            if (!options.TryGetValue("format", out var format))
            {
                format = null;
            }

            // An unknown name gives null, while a name holding null gives an empty string; a
            // format option such as N2 is applied with the current culture.
            if (this.TryGetValue(name, out var src))
            {
                if (src is null)
                {
                    value = "";
                }
                else if (string.IsNullOrEmpty(format))
                {
                    value = src.ToString();
                }
                else
                {
                    value = string.Format($"{{0:{format}}}", src);
                }
            }

            return Task.FromResult(value);
        }
    }
}
