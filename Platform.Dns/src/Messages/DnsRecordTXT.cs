/*
 * Text record holding a list of strings, each stored in the data as a length byte followed by
 * UTF-8 bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Platform.Dns.Messages
{
    public class DnsRecordTXT : DnsRecord
    {
        public List<string> Text { get; set; }

        protected override void ReadInternal(Stream stream, Stream master)
        {
            Text = new List<string>();

            // Reads until ReadString hits the end of the data buffer and returns null; empty
            // strings are kept.
            for (;;)
            {
                string txt = ReadString(stream);
                if (txt == null)
                {
                    return;
                }

                Text.Add(txt);
            }
        }

        protected override void WriteInternal(Stream stream, Dictionary<string, int> cache)
        {
            // A null list writes no strings, so the record data has zero length.
            if (Text == null)
            {
                return;
            }

            foreach (string txt in Text)
            {
                WriteString(stream, txt);
            }
        }

        protected override void FromString(string source)
        {
            Text = new List<string>();

            // Each pass takes one quoted string and carries on with the remainder that
            // ReadQuotedString returns, stopping when only whitespace or nothing is left.
            while (!string.IsNullOrWhiteSpace(source))
            {
                Text.Add(source.ReadQuotedString(out source));
            }
        }

        public override string ToString()
        {
            if (Text != null)
            {
                // Each string becomes a space-prefixed quoted value, with embedded quotes escaped
                // by a backslash.
                return base.ToString() + string.Join("", Text.Select(t => " \"" + t.Replace("\"", "\\\"") + "\""));
            }

            return base.ToString();
        }
    }
}
