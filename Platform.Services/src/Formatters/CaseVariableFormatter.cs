/*
 * Changes the letter case of a variable's value according to flags in the options, checking only
 * whether each key exists and never its value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Platform.DependencyInjection;
using Platform.Models;
using Platform.Services;

namespace Platform.Formatters
{
    [Singleton(typeof(IVariableFormattingService))]
    internal class CaseVariableFormatter
        : IVariableFormattingService
    {

        /// <inheritdoc />
        public Task<string?> FormatValueAsync(string name, string value, Dictionary<string, string> options, VariableReplacementContext context, CancellationToken cancellationToken)
        {
            if (options.ContainsKey("l") ||
                options.ContainsKey("Lower"))
            {
                value = value.ToLower();
            }
            // Runs after the lower-case step, so when both flags are given the result is upper
            // case; both calls use the current culture's casing rules.
            if (options.ContainsKey("U") ||
                options.ContainsKey("Upper"))
            {
                value = value.ToUpper();
            }

            return Task.FromResult<string?>(value);
        }
    }
}
