/*
 * Decodes and builds MIME encoded words in the =?charset?B|Q?text?= form. Decode replaces each
 * encoded word found in a string and keeps the text around it. Encode wraps the whole string as
 * one word using Base64Converter or QuotedPrintableConverter.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Platform.Converters;

public static class MimeEncodedWordConverter
{
    /// <summary>
    /// ExplicitCapture keeps only the named groups, and the encoding letter matches in either case.
    /// </summary>
    private static Regex Expression = new Regex(
        @"=[?](?<charset>[^?]+)[?](?<encoding>(q|b|Q|B))[?](?<content>[^?]+)[?]=",
        RegexOptions.Compiled | RegexOptions.ExplicitCapture);

    public static string Decode(string source)
    {
        //=?<需要转化的字符集?>?<编码方式(B或Q)>?<字符集内的内容?>?=

        return Expression.Replace(source, match =>
        {
            var charset = match.Groups["charset"].Value;
            var encoding = match.Groups["encoding"].Value;
            var content = match.Groups["content"].Value;
            // A charset name the platform does not know throws here and escapes Decode.
            var messageEncoding = Encoding.GetEncoding(charset);
            content = content.Replace('_', ' '); // 需要对在MIME中编码的目的地址中包含下划线的情况加以处理

            var bytes = encoding switch
            {
                "q" or "Q" => QuotedPrintableConverter.Decode(content),
                "b" or "B" => Base64Converter.Decode(content),
                _ => throw new NotSupportedException($"Encoding {encoding} is not supported"),
            };
            return messageEncoding.GetString(bytes);
        });
    }

    public static string Encode(string source, bool base64 = false, Encoding encoding = null)
    {
        if (encoding == null)
            encoding = Encoding.UTF8;

        // Printable ASCII of up to 75 characters is returned unchanged; a longer ASCII string is
        // still wrapped.
        if (!IsEncodingRequired(source) && source.Length <= 75)
            return source;

        var bytes = encoding.GetBytes(source);
        if (base64)
        {
            source = Base64Converter.Encode(bytes);
        }
        else
        {
            // Soft breaks are removed to keep a single word, line breaks are escaped, and spaces
            // become underscores, which is why ? and _ are added to the escaped set.
            source = QuotedPrintableConverter.Encode(bytes, 75, true, "!\"#$@[\\]^`{|}~?_")
                .Replace("=\r\n", "").Replace("=\n", "")
                .Replace("\r", "=0D").Replace("\n", "=0A")
                .Replace(" ", "_");
        }
        return $"=?{encoding.WebName}?{(base64 ? "B" : "Q")}?{source}?=";
    }

    private static bool IsEncodingRequired(char c)
    {
        return c != ' ' && c != '\t' && (c < '!' || c > '~');
    }

    private static bool IsEncodingRequired(string s)
    {
        return s.Any(c => IsEncodingRequired(c));
    }
}
