using System.Globalization;
using System.Text;

namespace Platform.Converters;

/// <summary>
/// Quoted-printable codec: "=XX" is one byte in hex and "=CRLF" is a soft line break.
/// </summary>
public class QuotedPrintableConverter
{
    public const string PreferredExtendedEncodingChars = "!\"#$@[\\]^`{|}~";

    public static byte[] Decode(string source)
    {
        // Soft breaks are removed before decoding so the pieces of a split line join back
        // together.
        source = source.Replace("=\r\n", "");

        var result = new List<byte>();
        for (int i = 0; i < source.Length; i++)
        {
            // An '=' in the last two positions is taken as a literal byte. A bad hex pair throws
            // FormatException.
            if (i <= source.Length - 3 && source[i] == '=')
            {
                result.Add(byte.Parse(source.Substring(i + 1, 2), NumberStyles.HexNumber));
                i += 2;
            }
            else
            {
                // Other characters are taken as single bytes, so they must be below 256.
                result.Add((byte)source[i]);
            }
        }
        return result.ToArray();
    }

    public static string Encode(byte[] source, int maxLength = 76, bool isText = true, string encoding = PreferredExtendedEncodingChars)
    {
        var sb = new StringBuilder();
        int currentLineLength = 0;

        // Encodes to 76 characters with default maxLength
        for (int i = 0; i < source.Length; i++)
        {
            // Force a new line where it exists in the source so that we can have a wider line length
            if (isText && source[i] == 13 && (i < source.Length - 1) && source[i + 1] == 10)
            {
                if (i > 0)
                {
                    // Whitespace before a hard break would be lost in transport, so a soft break
                    // is added to keep it.
                    if (source[i - 1] == 32 || source[i - 1] == 9)
                    {
                        sb.Append("=\r\n");
                        currentLineLength = 0;
                    }
                }
                sb.Append("\r\n");
                currentLineLength = 0;
                i++;
            }
            else if (source[i] == 32 || source[i] == 9)
            {
                // The space goes in the last column; a soft break is added only when no column is
                // left.
                if (currentLineLength >= maxLength - 1) // = after space is encoded, so there's room on this line. Save the = for the next line.
                {
                    sb.Append("=\r\n");
                    currentLineLength = 0;
                }
                sb.Append((char)source[i]);
                currentLineLength++;
            }
            else if (source[i] == '=' ||
                source[i] < 33 || source[i] > 126 ||
                encoding.Any(c => c == source[i]))
            {
                // A three-character escape must fit whole on one line, so the line wraps three
                // columns before the limit.
                if (currentLineLength >= maxLength - 3 && i != source.Length - 1) // Unless this is the last character, we can't write past the maximum line length.
                {
                    sb.Append("=\r\n");
                    currentLineLength = 0;
                }

                sb.Append("=");
                sb.Append(((int)source[i]).ToString("X2"));

                currentLineLength += 3;
            }
            else
            {
                if (currentLineLength >= maxLength - 1 && i != source.Length - 1) // Unless this is the last character, we can't write past the maximum line length.
                {
                    sb.Append("=\r\n");
                    currentLineLength = 0;
                }

                sb.Append((char)source[i]);
                currentLineLength++;
            }
        }

        // Trailing whitespace at the end also gets a soft break so it is kept.
        if (source.Length > 0)
        {
            if (source[source.Length - 1] == 32 |
                source[source.Length - 1] == 9)
            {
                sb.Append("=\r\n");
            }
        }

        return sb.ToString();
    }
}
