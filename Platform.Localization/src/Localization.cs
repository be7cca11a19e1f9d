/*
 * Builds localized items from keyed entries, each holding a text per language, an optional HTTP
 * status code and a target. A subclass fills the protected Localizations map. GetItem and Get look
 * up an entry by key, then GetLocalizedText picks that entry's text for a language tag. A missing
 * key yields a null item, or the caller's default through Get.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Platform.Localization
{
    public abstract class LocalizationBase
    {
        protected Dictionary<string, LocalizationEntry> Localizations;

        /// <summary>
        /// Seeds the map with one entry under the empty key before any subclass adds its own.
        /// </summary>
        public LocalizationBase() =>
            Localizations = new Dictionary<string, LocalizationEntry>
            {
                {"", new LocalizationEntry(null,null,new Dictionary<string, string>{{"",""}})}
            };

        /// <summary>
        /// Returns null rather than throwing when the key is absent, which the GetItem overloads
        /// pass through as a null item.
        /// </summary>
        public LocalizationEntry GetEntry(string key) =>
            Localizations.TryGetValue(key, out var entry) ? entry : null;

        public LocalizationItem GetItem(string key) =>
            GetItem(key, GetEntry(key));

        public LocalizationItem GetItem(string key, LocalizationEntry entry) =>
            GetItem(key, CultureInfo.CurrentCulture.Name, entry);

        public LocalizationItem GetItem(string key, string language, LocalizationEntry entry) =>
            entry == null ? null : new LocalizationItem
            {
                Id = key,
                Target = entry.Target, 
                HttpStatusCode = entry.HttpStatusCode,
                Text = GetLocalizedText(language, entry.Texts)
            };

        /// <summary>
        /// Falls back to the default both when the key is missing and when the chosen text is null.
        /// </summary>
        public string Get(string key, string @default = null) =>
            GetItem(key, GetEntry(key))?.Text ?? @default;

        protected string GetLocalizedText(Dictionary<string,string> languages) =>
            GetLocalizedText(CultureInfo.CurrentCulture.Name, languages);

        /// <summary>
        /// Drops the last hyphen-separated part of the tag after each miss. For "en-US" it tests
        /// "en-US" and then "en", comparing keys case-insensitively. With no match, it returns the
        /// first value the dictionary enumerates.
        /// </summary>
        protected string GetLocalizedText(string language, Dictionary<string, string> languages)
        {
            if (languages == null || languages.Count == 0)
                return null;
            var splits = language.Split('-').ToList();
            while (splits.Count > 0)
            {
                var matched = languages
                    .Where(s => string.Equals(s.Key, language, System.StringComparison.CurrentCultureIgnoreCase))
                    .Select(s => s.Value).FirstOrDefault();
                if (matched != null)
                    return matched;

                splits.RemoveAt(splits.Count - 1);
                language = string.Join("-", splits);
            }

            return languages.Values.FirstOrDefault();
        }
    }

    public class LocalizationEntry
    {
        public LocalizationEntry() => Texts = new Dictionary<string, string>();

        public LocalizationEntry(int? code, string target, Dictionary<string, string> texts)
        {
            HttpStatusCode = code;
            Target = target;
            Texts = texts;
        }
        public int? HttpStatusCode { get; set; }

        public string Target { get; set; }
        public Dictionary<string, string> Texts { get; set; }
    }
    
    public class LocalizationItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public int? HttpStatusCode { get; set; }
        public string Target { get; set; }
        
        public override string ToString() => Text;
        
        /// <summary>
        /// A null item converts to a null string instead of throwing.
        /// </summary>
        public static implicit operator string(LocalizationItem input) => input?.ToString();
    }
}
