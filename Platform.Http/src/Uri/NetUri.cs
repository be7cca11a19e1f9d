/*
 * Splits a URI string into base, path, query and fragment and joins them back. NetUri does the
 * splitting in OnDecode. It hands the path text to NetUriPath, which makes one NetUriPathSegment
 * per '/'-led part, and the query text to NetUriQuery. OnEncode writes the parts back in the same
 * order. Path and Query call Decode before returning, so reading them after building from a string
 * gives the parsed parts.
 */
using Platform.Http.Net;

namespace Platform.Uri
{
    /// <summary>
    /// A URI as its base (scheme and authority), path, query and fragment; the parts are split
    /// from the source text when first read and written back by ToString.
    /// </summary>
    public class NetUri : NetValue
    {
        private string _Base = string.Empty;
        private NetUriPath _Path = new NetUriPath();
        private NetUriQuery _Query = new NetUriQuery();
        private string _Fragment;

        public NetUri()
        {
        }
        public NetUri(string source)
            : base(source)
        {
        }

        public static implicit operator NetUri(string source)
        {
            return new NetUri(source);
        }

        public NetUriPath Path
        {
            get { Decode(); return _Path; }
        }
        public NetUriQuery Query
        {
            get { Decode(); return _Query; }
            // A null query is replaced by an empty one, so OnEncode never meets a null _Query.
            set { Decode(); _Query = value ?? new NetUriQuery(); }
        }

        protected override void OnDecode(NetStringReader reader)
        {
            var text = reader.ReadAll();
            var hash = text.IndexOf('#');
            _Fragment = hash < 0 ? null : text.Substring(hash + 1);
            if (hash >= 0) text = text.Substring(0, hash);
            var question = text.IndexOf('?');
            _Query = new NetUriQuery(question < 0 ? null : text.Substring(question + 1));
            if (question >= 0) text = text.Substring(0, question);
            var scheme = text.IndexOf("://");
            var start = scheme < 0 ? 0 : text.IndexOf('/', scheme + 3);
            if (start < 0) start = text.Length;
            _Base = text.Substring(0, start);
            _Path = new NetUriPath(text.Substring(start));
        }

        protected override void OnEncode(NetStringWriter writer)
        {
            writer.Write(_Base);
            writer.Write(_Path.ToString());
            var query = _Query.ToString();
            // An empty query writes no '?' at all.
            if (query.Length > 0)
            {
                writer.Write('?');
                writer.Write(query);
            }
            // Null means the source had no '#'. An empty fragment still writes '#', so "a#" keeps
            // its '#' through a round trip.
            if (_Fragment != null)
            {
                writer.Write('#');
                writer.Write(_Fragment);
            }
        }
    }

    /// <summary>
    /// The '/'-separated path of a NetUri; segments are kept as written.
    /// </summary>
    public class NetUriPath : NetList<NetUriPathSegment>
    {
        public NetUriPath()
        {
        }
        public NetUriPath(string source)
            : base(source)
        {
        }

        protected override char Seperator => '/';
        protected override NetListSeperationType Seperation => NetListSeperationType.Prefixed;
        protected override NetUriPathSegment CreateListItem(NetStringReader reader) => new NetUriPathSegment(reader.ReadAll());
    }

    public class NetUriPathSegment : NetValue
    {
        private string _Value;

        public NetUriPathSegment(string source)
            : base(source)
        {
        }

        public static implicit operator NetUriPathSegment(string source)
        {
            return new NetUriPathSegment(source);
        }

        protected override void OnDecode(NetStringReader reader)
        {
            _Value = reader.ReadAll();
        }

        protected override void OnEncode(NetStringWriter writer)
        {
            writer.Write(_Value);
        }
    }
}
