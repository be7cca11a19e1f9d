namespace Platform.Net
{
    /// <summary>
    /// Reads header text from left to right for NetValue.OnDecode.
    /// </summary>
    public class NetStringReader
    {
        /// <summary>
        /// The characters besides letters and digits that a token may hold (RFC 7230 tchar).
        /// </summary>
        public const string TOKEN = "!#$%&'*+-.^_`|~";

        private readonly string _Source;
        private int _Position;

        public NetStringReader(string source)
        {
            _Source = source ?? string.Empty;
        }

        public bool EndOfString
        {
            get { return _Position >= _Source.Length; }
        }

        /// <summary>
        /// Reads the next character only when it is the one given.
        /// </summary>
        public bool Read(char value)
        {
            if (EndOfString || _Source[_Position] != value)
                return false;

            _Position++;
            return true;
        }

        public string ReadAll()
        {
            var result = _Source.Substring(_Position);
            _Position = _Source.Length;
            return result;
        }

        /// <summary>
        /// Reads up to the given character, which stays unread, or to the end.
        /// </summary>
        public string ReadAllOrUntil(char value)
        {
            var index = _Source.IndexOf(value, _Position);
            if (index < 0)
                return ReadAll();

            var result = _Source.Substring(_Position, index - _Position);
            _Position = index;
            return result;
        }
    }
}
