/*
 * Builds regex source that matches numbers with digit grouping and an optional fraction.
 */
namespace Platform.Variables
{
    internal static class RegexTemplates
    {
        internal const string HorizontalSpace = @"[\t\p{Zs}]";
        internal const string VerticalSpace = @"[\n\cK\f\r\x85\u2028\u2029]";

        /// <summary>
        /// With grouping "," and fraction "." and no precision, this gives the integer pattern
        /// \d{1,3}(\,\d{3})* and the decimals pattern \.\d+. A non-null precision replaces the
        /// decimals pattern.
        /// </summary>
        internal static (string Integer, string Decimals) GetValueExpression(string grouping, string fraction, string precision)
            => ($"\\d{{1,3}}(\\{grouping}\\d{{3}})*", precision ?? $@"\{fraction}\d+");

        internal static string GetValueExpression(string prefix, string grouping, string fraction, string precision)
        {
            var (integer, decimals) = GetValueExpression(grouping, fraction, precision);
            var items = new List<string>();
            // With decimals, a number matches an integer with an optional fraction or a bare
            // fraction such as .5. A run of four or more digits with no grouping is also accepted
            // as the integer part.
            if (!string.IsNullOrEmpty(decimals))
            {
                items.AddRange(new string[]
                {
                    $"(\\d{{4,}}|{integer})({decimals})?",
                    decimals ?? ""
                });
            }
            else
                items.Add("(\\d{4,}|" + integer + ")");

            var selection = "(" + string.Join("|", items) + ")";
            return $@"{prefix}{selection}";
        }
    }
}
