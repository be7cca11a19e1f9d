using System.Text;
using System.Text.RegularExpressions;

namespace Platform;

public static class RegexExtensions
{
    /// <summary>
    /// Returns a new string in which all matches are replaced by the result of applying the replacement function to each match.
    /// Same as <see cref="Regex.Replace(string, System.Text.RegularExpressions.MatchEvaluator)"/> except the replacement function
    /// is async.
    /// </summary>
    public static async Task<string> ReplaceAsync(this Regex regex, string input, Func<Match, CancellationToken, Task<string>> replacementFn, CancellationToken cancellationToken = default)
    {
        var sb = new StringBuilder();
        var lastIndex = 0;

        // Each match is awaited in turn, so replacements run one after another and never in
        // parallel. The text between matches is copied unchanged.
        foreach (Match match in regex.Matches(input))
        {
            sb.Append(input, lastIndex, match.Index - lastIndex)
              .Append(await replacementFn(match, cancellationToken).ConfigureAwait(false));

            lastIndex = match.Index + match.Length;
        }

        // Appends whatever input follows the last match, or the whole input when nothing matched.
        sb.Append(input, lastIndex, input.Length - lastIndex);

        return sb.ToString();
    }
}
