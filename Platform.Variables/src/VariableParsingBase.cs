/*
 * Base for parsers that turn a named option into a regex alternation across cultures and that also
 * act as formatters for the values they resolve. The option named by Name switches a parser on,
 * and its value is kept in Extract. The culture list comes from the options, the context default
 * or a fixed Locale, and the expression for each culture is wrapped and joined by
 * CombineExpressions. The interface members only forward to protected virtuals, which subclasses
 * override.
 */
using Platform.Variables.Models;
using System.Text.RegularExpressions;
using Platform.DependencyInjection;
using System.Globalization;

// ReSharper disable once CheckNamespace
namespace Platform.Variables
{
    [Singleton,ServiceAlias<IVariableParsingService>]
    public abstract partial class VariableParsingBase : IVariableParsingService, IVariableFormattingService
    {
        /// <summary>
        /// Set on every GetExpressionAsync call to the option value stored under Name, or to null
        /// when that option is absent. Subclasses can read it while building their expression.
        /// </summary>
        protected string Extract;

        protected abstract string Name { get; }

        /// <summary>
        /// When set, replaces every requested culture in ProcessCulturesAsync and serves as the
        /// fallback in GetCulture and GetLocale.
        /// </summary>
        protected string Locale { get; set; }

        async Task<string?> IVariableParsingService.GetExpressionAsync(Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
        {
            // Returning null when the option is missing leaves this parser out of the expression
            // entirely.
            if (!options.TryGetValue(Name, out Extract))
                return null;

            return await GetExpressionAsync(options, context, cancellationToken);
        }

        Task IVariableParsingService.ProcessExtractionAsync(ExtractionVariable variable, Match match, VariablesContext context, CancellationToken cancellationToken) =>
            ProcessCaptureAsync(variable, match, context, cancellationToken);

        Task<object> IVariableFormattingService.GetValueAsync(string name, object value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken) 
            => GetValueAsync(name, value, options, context, cancellationToken);
        Task<object> IVariableFormattingService.FormatValueAsync(string name, object value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken) 
            => FormatValueAsync(name, value, options, context, cancellationToken);

        protected virtual Task<string?> GetExpressionAsync(Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
             => ProcessCulturesAsync(options, context, cancellationToken);

        /// <summary>
        /// Extraction cultures take precedence over general ones, which take precedence over the
        /// context default. For example, c="en-US, ,de-DE" gives en-US and de-DE, and a list with
        /// only blank entries falls back to platform.
        /// </summary>
        protected string[] GetCultureNames(Dictionary<string, string> options, VariablesContext context)
        {
            if (!options.TryGetValue("Cultures", out var cultures))
                if (!options.TryGetValue("c", out cultures))
                    cultures = null;

            if (!options.TryGetValue("ExtractCultures", out var extractCultures))
                if (!options.TryGetValue("ec", out extractCultures))
                    extractCultures = null;

            cultures = extractCultures ?? cultures ?? context.DefaultCultures;
            var result = cultures.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
            if (result.Count == 0)
                result.Add("platform");
            return result.ToArray();
        }

        /// <summary>
        /// GetCulture and GetLocale both pick the explicit name first, then Locale, then the
        /// current culture. CultureInfo.GetCultureInfo throws for an unknown name.
        /// </summary>
        protected CultureInfo GetCulture(string locale)
        {
            if (!string.IsNullOrEmpty(locale))
                return CultureInfo.GetCultureInfo(locale);

            if (!string.IsNullOrEmpty(Locale))
                return CultureInfo.GetCultureInfo(Locale);

            return CultureInfo.CurrentCulture;
        }

        protected CultureInfo GetLocale(string locale)
        {
            if (!string.IsNullOrEmpty(locale))
                return CultureInfo.GetCultureInfo(locale);

            if (!string.IsNullOrEmpty(Locale))
                return CultureInfo.GetCultureInfo(Locale);

            return CultureInfo.CurrentCulture;
        }

        /// <summary>
        /// For example, a and b give ((a)|(b)), and an empty list gives (), which matches the empty
        /// string.
        /// </summary>
        protected string CombineExpressions(IEnumerable<string> expressions)
            => $"({string.Join("|", expressions.Select(e => $"({e})"))})";

        protected async Task<string> ProcessCulturesAsync(Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
        {
            var cultures = GetCultureNames(options, context);
            var expressions = new List<string>();

            if (!string.IsNullOrEmpty(Locale)) cultures = new string[] { Locale };

            foreach (var cultureName in cultures)
            {
                // Names like any or platform use the expression that does not depend on culture.
                // Other names go through TypeInformation.TryGetGetCultureInfo and are skipped
                // without error when it fails.
                if (cultureName.IsLike("any") || cultureName.IsLike("platform"))
                {
                    var expr = await GetExpressionForAnyCultureAsync(options, context, cancellationToken);
                    // Null expressions are dropped so they add no empty alternatives.
                    if (expr is not null)
                        expressions.Add(expr);
                }
                else
                {
                    if (TypeInformation.TryGetGetCultureInfo(cultureName, out var culture))
                    {
                        var expr = await GetExpressionForCultureAsync(culture, options, context, cancellationToken);
                        if (expr is not null)
                            expressions.Add(expr);
                    }
                }
            }
            return CombineExpressions(expressions);
        }

        /// <summary>
        /// By default there is no capture processing, and both formatting steps return the value
        /// unchanged.
        /// </summary>
        protected virtual Task ProcessCaptureAsync(ExtractionVariable variable, Match match, VariablesContext context, CancellationToken cancellationToken) => Task.CompletedTask;
        protected virtual Task<object> GetValueAsync(string name, object value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken) => Task.FromResult(value);
        protected virtual Task<object> FormatValueAsync(string name, object value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken) => Task.FromResult(value);
    }
}
