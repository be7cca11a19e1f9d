using System.Globalization;

namespace Platform.Variables.Models
{
    /// <summary>
    /// Parse delegates: value with pattern, with styles and culture, or text alone.
    /// </summary>
    delegate object ValueParseDelegate(string value, string pattern);

    delegate object NetParseDelegate(string value, string pattern, string styles, CultureInfo culture);

    delegate object DefaultParseDelegate(string value);
}
