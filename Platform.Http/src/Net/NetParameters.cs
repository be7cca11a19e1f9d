/*
 * Models name=value parameters and lists of them, as in "charset=utf-8" or a bare flag such as
 * "secure". NetParameter parses a name up to '=' and, when an '=' follows, a value; without one
 * the value is null, which marks a flag. NetParameters<T> looks parameters up by name, ignoring
 * case. Its string indexers tell a missing parameter apart from one that has no value. Lookups go
 * through the list members, which call Decode, and name lookups take the first match.
 */
using System.Linq;

namespace Platform.Http.Net
{
    public class NetParameter : NetValue
    {
        private string _Name;
        private string _Value;

        protected NetParameter()
        {
        }
        protected NetParameter(string source)
            : base(source)
        {
        }
        protected NetParameter(NetStringReader reader)
            : base(reader)
        {
        }
        protected NetParameter(string name, string value)
        {
            _Name = name;
            _Value = value;
        }

        public string Name
        {
            get { Decode(); return _Name; }
            set { Decode(); _Name = value; }
        }
        public string Value
        {
            get { Decode(); return _Value; }
            set { Decode(); _Value = value; }
        }

        protected virtual string ReadName(NetStringReader reader)
        {
            return reader.ReadAllOrUntil('=');
        }
        protected virtual string ReadValue(NetStringReader reader)
        {
            return reader.ReadAll();
        }

        protected virtual void WriteName(NetStringWriter writer, string name)
        {
            writer.Write(name);
        }
        protected virtual void WriteValue(NetStringWriter writer, string value)
        {
            writer.Write(value);
        }


        /// <summary>
        /// A parameter with no '=' keeps a null value, which OnEncode writes back as the bare name.
        /// </summary>
        protected override void OnDecode(NetStringReader reader)
        {
            _Name = ReadName(reader);
            if (!reader.Read('='))
            {
                _Value = null;
                return;
            }
            _Value = ReadValue(reader);
        }

        /// <summary>
        /// A null name writes nothing at all; a null value writes the name without '='.
        /// </summary>
        protected override void OnEncode(NetStringWriter writer)
        {
            if (_Name == null) return;
            WriteName(writer, _Name);
            if (_Value == null) return;
            writer.Write('=');
            WriteValue(writer, _Value);
        }

        /// <summary>
        /// Matches only the same runtime type, comparing name and value case-insensitively, with
        /// two nulls counted as equal.
        /// </summary>
        public override bool IsMatch(NetValue value)
        {
            if (value.GetType() != GetType()) return false;
            var param = value as NetParameter;
            if (!param.Name.IsEqualTo(Name)) return false;
            if (!param.Value.IsEqualTo(Value)) return false;
            return true;
        }
    }

    public abstract class NetParameters<T> : NetList<T> where T : NetParameter
    {
        protected abstract T CreateParameter(string name, string value);

        public NetParameters()
        {
        }
        protected NetParameters(NetStringReader reader)
            : base(reader)
        {
        }
        protected NetParameters(string source)
            : base(source)
        {
        }

        /// <summary>
        /// Returns null when no parameter has the name, and "\0" when one exists without a value.
        /// Setting null removes the first match, and setting "\0" stores a valueless flag. Any
        /// other value updates the first match or adds a new parameter.
        /// </summary>
        public string this[string name]
        {
            get 
            { 
                Decode(); var p = this.FirstOrDefault(n => n.Name.IsEqualTo(name));
                if (p == null) return null;
                if (p.Value == null) return "\0";
                return p.Value; 
            }
            set 
            { 
                Decode();
                var p = this.FirstOrDefault(n => n.Name.IsEqualTo(name));
                if (value == null)
                {
                    if (p != null) Remove(p);
                    return;
                }
                if (value == "\0")
                {
                    value = null;
                }
                if (p != null)
                {
                    p.Value = value;
                }
                else
                {
                    Add(CreateParameter(name, value));
                }
            }
        }

        public string this[string name, string @default]
        {
            get {
                Decode();
                var p = this.FirstOrDefault(n => n.Name.IsEqualTo(name));
                if (p == null) return @default;
                return p.Value ?? @default;
            }
        }
        public string this[string name, string @default, string novalue]
        {
            get {
                Decode();
                var p = this.FirstOrDefault(n => n.Name.IsEqualTo(name));
                if (p == null) return @default;
                return p.Value ?? novalue;
            }
        }
        public T GetParameter(string name)
        {
            Decode();
            return this.FirstOrDefault(n => n.Name.IsEqualTo(name));
        }
        public void SetParameter(string name, string value)
        {
            Decode();
            var p = this.FirstOrDefault(n => n.Name.IsEqualTo(name));
            if (p != null)
            {
                p.Value = value;
            }
            else
            {
                Add(CreateParameter(name, value));
            }
        }
        /// <summary>
        /// Compares lowercased names, unlike the indexers, which use IsEqualTo.
        /// </summary>
        public bool Contains(string name)
        {
            name = name.ToLower();
            return this.Any(s => s.Name.ToLower() == name);
        }
        public bool Contains(string name, string value)
        {
            name = name.ToLower();
            return this.Any(s => (s.Name.ToLower() == name) && (s.Value == value));
        }
        public bool GetFlag(string name)
        {
            return this.Contains(name);
        }
        /// <summary>
        /// Rescans after each removal, so every parameter with the name is removed, not just the
        /// first.
        /// </summary>
        public void Remove(string name)
        {
            name = name.ToLower();
            var p = this.FirstOrDefault(s => s.Name.ToLower() == name);
            while (p != null)
            {
                Remove(p);
                p = this.FirstOrDefault(s => s.Name.ToLower() == name);
            }
        }
        /// <summary>
        /// Turning a flag on adds a valueless parameter only if the name is absent; an existing
        /// parameter with a value is left as it is.
        /// </summary>
        public void SetFlag(string name, bool value)
        {
            if (value && !Contains(name)) Add(CreateParameter(name, null));
            if (!value && Contains(name)) Remove(name);
        }

        /// <summary>
        /// Order is ignored: the lists match when their counts agree and every item here has some
        /// matching item in the other list.
        /// </summary>
        public override bool IsMatch(NetValue value)
        {
            if (value.GetType() != GetType()) return false;
            var p = value as NetParameters<T>;
            if (Count != p.Count) return false;
            foreach (var item in this)
            {
                if (!p.Any(v => v.IsMatch(item))) return false;
            }
            return true;
        }
    }
}
