/*
 * Picks one of several localized strings by matching the current culture name against a language
 * list, dropping trailing subtags until one matches.
 */
namespace Platform.Implementation
{
    using System;
    using System.Globalization;
    using System.Linq;

    public class LocalizationBase
    {
        protected static int GetLanguageIndex(string[] languages)
        {
            string language = CultureInfo.CurrentCulture.Name;
            var parts = language.Split('-').ToList();
            // For culture "de-AT" and languages {"en","de"}, the candidate "de-AT" fails and "de"
            // matches, returning 1; the comparison ignores case.
            while (parts.Count > 0)
            {
                var candidate = string.Join("-", parts);
                var match = languages.Select((s, i) => new { Language = s, Index = i }).Where(s => string.Equals(s.Language, candidate, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                if (match != null)
                    return match.Index;

                parts.RemoveAt(parts.Count - 1);
            }

            // When nothing matches, the last language serves as the fallback.
            return languages.Length - 1;
        }

        protected static string GetLocalizedText(string[] languages, params string[] localizedTexts)
        {
            // localizedTexts must follow the order of languages and be at least as long, or
            // indexing throws.
            return localizedTexts[GetLanguageIndex(languages)];
        }
    }
}
