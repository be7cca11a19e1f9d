/*
 * Parses and writes the query part of a URI. NetUriQuery splits its text at '&' into
 * NetUriQueryParameter items. Each of those splits its value at the first ';' and hands the rest
 * to NetUriParameters, which splits at ';' into NetUriParameter items. NetUriParameter does the
 * escaping in both directions, and the query parameter reuses it for its name and value.
 */
using Platform.Http.Net;

namespace Platform.Uri
{
    /// <summary>
    /// The '&amp;'-separated query of a NetUri (a leading '?' is skipped). Names and values are
    /// unescaped when read and escaped when written; a value may carry ';'-separated parameters.
    /// </summary>
    public class NetUriQuery : NetParameters<NetUriQueryParameter>
    {
        public NetUriQuery()
        {
        }
        /// <summary>
        /// A null source is passed on as null. Only one leading '?' is removed, so "??a=1" becomes
        /// "?a=1".
        /// </summary>
        public NetUriQuery(string source)
            : base(source != null && source.StartsWith('?') ? source.Substring(1) : source)
        {
        }

        public static implicit operator NetUriQuery(string source)
        {
            return new NetUriQuery(source);
        }

        protected override char Seperator => '&';
        protected override NetListSeperationType Seperation => NetListSeperationType.Seperated;
        protected override NetUriQueryParameter CreateListItem(NetStringReader reader) => new NetUriQueryParameter(reader);
        protected override NetUriQueryParameter CreateParameter(string name, string value) => new NetUriQueryParameter(name, value);
    }

    /// <summary>
    /// "name=value;parameter=value;...": Value is the part before the first ';'.
    /// </summary>
    public class NetUriQueryParameter : NetUriParameter
    {
        private NetUriParameters _Parameters = new NetUriParameters();

        public NetUriQueryParameter(string name, string value)
            : base(name, value)
        {
        }
        internal NetUriQueryParameter(NetStringReader reader)
            : base(reader)
        {
        }

        public NetUriParameters Parameters
        {
            // Decodes first, since _Parameters is only filled while the value is being read.
            get { Decode(); return _Parameters; }
        }

        /// <summary>
        /// Overrides NetUriParameter.ReadValue without calling it, so the value is unescaped here
        /// exactly once. Example: "a+b%2B;lang=en" reads "a+b%2B" as the value, sees the ';',
        /// parses "lang=en" into Parameters and returns "a b+".
        /// </summary>
        protected override string ReadValue(NetStringReader reader)
        {
            var value = reader.ReadAllOrUntil(';');
            if (reader.Read(';'))
            {
                _Parameters = new NetUriParameters(reader.ReadAll());
            }
            return Unescape(value);
        }

        protected override void WriteValue(NetStringWriter writer, string value)
        {
            // base.WriteValue escapes the value; the parameters follow after a ';', written by
            // their own ToString.
            base.WriteValue(writer, value);
            if (_Parameters.Count > 0)
            {
                writer.Write(';');
                writer.Write(_Parameters.ToString());
            }
        }
    }

    public class NetUriParameters : NetParameters<NetUriParameter>
    {
        public NetUriParameters()
        {
        }
        public NetUriParameters(string source)
            : base(source)
        {
        }

        protected override char Seperator => ';';
        protected override NetListSeperationType Seperation => NetListSeperationType.Seperated;
        protected override NetUriParameter CreateListItem(NetStringReader reader) => new NetUriParameter(reader);
        protected override NetUriParameter CreateParameter(string name, string value) => new NetUriParameter(name, value);
    }

    public class NetUriParameter : NetParameter
    {
        public NetUriParameter(string name, string value)
            : base(name, value)
        {
        }
        internal NetUriParameter(NetStringReader reader)
            : base(reader)
        {
        }

        protected static string Escape(string value) => System.Uri.EscapeDataString(value);
        /// <summary>
        /// '+' becomes a space before unescaping, so "%2B" still decodes to a literal '+'. Escape
        /// writes a space as "%20", not as '+'.
        /// </summary>
        protected static string Unescape(string value) => System.Uri.UnescapeDataString(value.Replace('+', ' '));

        protected override string ReadName(NetStringReader reader) => Unescape(base.ReadName(reader));
        protected override string ReadValue(NetStringReader reader) => Unescape(base.ReadValue(reader));
        protected override void WriteName(NetStringWriter writer, string name) => base.WriteName(writer, Escape(name));
        protected override void WriteValue(NetStringWriter writer, string value) => base.WriteValue(writer, Escape(value));
    }
}
