/*
 * Keeps a list of parsed items that is read from and written back to a single separator-delimited
 * string, such as "a;b;c". Subclasses supply the separator character, the separation style and how
 * one item is parsed. OnDecode and OnEncode plug into the base value's parse and write steps.
 * Every list member calls the inherited parameterless Decode before touching _List.
 * ForceSeperationType runs after each decode and before each encode, so the prefix and suffix
 * flags always fit the separation style.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Platform.Http.Net
{
    public abstract class NetList<T> : NetValue, IList<T>
    {
        /// <summary>
        /// Whether the encoded text starts or ends with a separator; kept as read or set unless
        /// ForceSeperationType overrides them.
        /// </summary>
        protected bool _HasPrefix;
        protected bool _HasSuffix;

        protected abstract char Seperator { get; }
        protected abstract NetListSeperationType Seperation { get; }
        protected abstract T CreateListItem(NetStringReader reader);

        protected List<T> _List = new List<T>();

        public NetList()
        {
        }
        protected NetList(NetStringReader reader)
            : base(reader)
        {
        }
        protected NetList(string source)
            : base(source)
        {
        }

        public bool HasPrefix
        {
            get { Decode(); return _HasPrefix; }
            set { Decode(); _HasPrefix = value; }
        }
        public bool HasSuffix
        {
            get { Decode(); return _HasSuffix; }
            set { Decode(); _HasSuffix = value; }
        }

        /// <summary>
        /// Prefixed style writes a leading separator only when the list has items, and never a
        /// trailing one; Seperated style writes neither. Any other style keeps the flags as decoded
        /// or set.
        /// </summary>
        protected void ForceSeperationType()
        {
            if (Seperation == NetListSeperationType.Prefixed)
            {
                _HasPrefix = _List.Count > 0;
                _HasSuffix = false;
            }
            if (Seperation == NetListSeperationType.Seperated)
            {
                _HasPrefix = false;
                _HasSuffix = false;
            }
        }

        /// <summary>
        /// Null items are written as empty slots, so items a, null, b with ';' encode as "a;;b".
        /// </summary>
        protected override void OnEncode(NetStringWriter writer)
        {
            ForceSeperationType();
            if (_HasPrefix)
            {
                writer.Write(Seperator);
            }
            for (var i = 0; i < _List.Count; i++)
            {
                if (i > 0)
                {
                    writer.Write(Seperator);
                }
                var item = _List[i];
                if (item != null)
                {
                    writer.Write(item.ToString());
                }
            }
            if (_HasSuffix)
            {
                writer.Write(Seperator);
            }
        }

        protected override void OnDecode(NetStringReader reader)
        {
            // Reads the rest of the text and splits it with the string overload of Decode, not the
            // reader overload.
            Decode(reader.ReadAll());
        }

        /// <summary>
        /// Consumes an optional leading separator, then items until the end of input or until
        /// CreateListItem returns null, then an optional trailing separator. Separators between
        /// items are not read here, so CreateListItem has to consume them for the loop to move on.
        /// </summary>
        protected internal void Decode(NetStringReader reader)
        {
            _List.Clear();
            _HasPrefix = reader.Read(Seperator);
            while (!reader.EndOfString)
            {
                var item = CreateListItem(reader);
                if (item == null) break;
                _List.Add(item);
            }
            _HasSuffix = reader.Read(Seperator);
            ForceSeperationType();
        }

        /// <summary>
        /// Empty pieces are dropped: with ';', source ";a;;b;" sets both flags and yields items a
        /// and b. A lone ";" sets only the prefix flag, because the suffix check needs at least two
        /// characters.
        /// </summary>
        protected void Decode(string source)
        {
            _List.Clear();
            _HasPrefix = source.Length > 0 && source[0] == Seperator;
            _HasSuffix = source.Length > 1 && source[source.Length - 1] == Seperator;
            var strings = source.Trim(Seperator).Split(Seperator).Where(s => !String.IsNullOrEmpty(s));
            foreach (var s in strings)
            {
                _List.Add(CreateListItem(new NetStringReader(s)));
            }
            ForceSeperationType();
        }

        public int IndexOf(T item)
        {
            Decode();
            return _List.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            Decode();
            _List.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            Decode();
            _List.RemoveAt(index);
        }

        public T this[int index]
        {
            get { Decode(); return _List[index]; }
            set { Decode(); _List[index] = value; }
        }

        public void Add(T item)
        {
            Decode();
            _List.Add(item);
        }

        public void AddRange(IEnumerable<T> items)
        {
            Decode();
            _List.AddRange(items);
        }

        public void Clear()
        {
            Decode();
            _List.Clear();
        }

        public bool Contains(T item)
        {
            Decode();
            return _List.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            Decode();
            _List.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { Decode(); return _List.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(T item)
        {
            Decode();
            return _List.Remove(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            Decode();
            return _List.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            Decode();
            return _List.GetEnumerator();
        }
    }
}
