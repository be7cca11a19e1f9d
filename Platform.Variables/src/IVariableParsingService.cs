/*
 * Parsers build a regex expression from variable options and may later act on the match it
 * captured. Capture handling does nothing by default.
 */
using System.Text.RegularExpressions;
using Platform.Variables.Models;

namespace Platform.Variables
{
    public interface IVariableParsingService
    {
        Task<string> GetExpressionAsync(Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken);
        Task ProcessExtractionAsync(ExtractionVariable variable, Match match, VariablesContext context, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
