/*
 * Base for values that hold either raw text or a decoded form and convert lazily between them.
 * Text given to the constructor stays in Source until Decode parses it through OnDecode and then
 * clears it. Encode fills Source from OnEncode and caches it. Subclasses supply the parsing and
 * formatting by overriding those two hooks.
 */
namespace Platform.Net
{
    using System;
    using System.Linq;
    using System.Runtime;

    public abstract class NetValue
    {
        public const string NoValue = "\0";

        public static bool IsToken(string source)
        {
            // An empty string counts as a token because the loop body never runs.
            for (int i = 0; i < source.Length; i++)
                if (!(Char.IsLetterOrDigit(source[i]) || (NetStringReader.TOKEN.Contains(source[i]))))
                    return false;

            return true;
        }

        protected NetValue()
        {
            Initialize();
        }

        protected NetValue(String source)
        {
            if (source == null)
            {
                Initialize();
                return;
            }

            _Source = source;
        }

        protected NetValue(NetStringReader parser)
        {
            // Parses immediately from the reader and leaves Source null, so the first Encode
            // regenerates the text.
            OnDecode(parser);
        }

        protected virtual void Initialize()
        {
        }

        private String _Source;

        protected String Source
        {
            get { return _Source; }
            set { _Source = value; }
        }

        protected virtual void OnDecode(NetStringReader reader)
        {
        }

        protected virtual void OnEncode(NetStringWriter writer)
        {
        }

        protected void Decode()
        {
            if (_Source == null)
                return;

            OnDecode(new NetStringReader(_Source));
            // Clearing Source marks the decoded form as current, so later Encode or ToString calls
            // reformat it rather than return the old text.
            _Source = null;
        }

        public virtual String Encode()
        {
            if (_Source == null)
            {
                var writer = new NetStringWriter();
                OnEncode(writer);
                _Source = writer.ToString();
            }

            return _Source;
        }

        public override String ToString()
        {
            // Unlike Encode, this does not cache the formatted text.
            if (_Source != null)
                return _Source;

            var writer = new NetStringWriter();
            OnEncode(writer);
            return writer.ToString();
        }

        public virtual bool IsMatch(NetValue value)
        {
            // A subclass instance never matches an instance of its base type, even when both have
            // equal text.
            if (value.GetType() != GetType())
                return false;

            return ToString() == value.ToString();
        }
    }
}
