/*
 * Holds the state shared by variable resolution: a keyed store of entries and a list of captured
 * extraction variables that formatters query by name. String keys match through
 * StringIsLikeEqualityComparer and all other keys through Object.Equals, so entries can be keyed
 * by names or by types. Setting an entry to null removes it, so a missing key and a null value
 * cannot be told apart. TryGetValue and ContainsKey also look in the captures when the key is a
 * string, while TryGetEntry and the indexer look only at the entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace Platform.Variables.Models
{
    public class VariablesContext
    {

        /// <summary>
        /// Each argument is keyed by its runtime type, so a later argument of the same type
        /// replaces an earlier one, and a null argument is keyed by typeof(object) and removes that
        /// entry.
        /// </summary>
        public VariablesContext(params object[] arguments)
        {
            foreach( var argument in arguments )
            {
                SetEntry(argument?.GetType() ?? typeof(object), argument);
            }
        }

        public bool Recursive { get; set; } = true;
        public Boolean Nesting { get; set; }
        public IVariableResolvingService[] Services { get; set; } = Array.Empty<IVariableResolvingService>();

        private readonly Dictionary<object, object> Entries = new(new VariableReplacementContextComparer());
        internal readonly List<ExtractionVariable> Captures = new();

        public string DefaultCultures { get; set; } = "nl-NL,en-US,en-UK,ui,default,invariant,platform";

        /// <summary>
        /// Reading a missing key returns null; assigning null removes the key instead of storing
        /// it.
        /// </summary>
        public object? this[object key]
        {
            get
            {
                if (!Entries.TryGetValue(key, out var value))
                    return null;
                return value;
            }
            set
            {
                if (value is null)
                {
                    Entries.Remove(key);
                    return;
                }

                Entries[key] = value;
            }
        }

        public bool TryGetEntry<TValue>(object key, [MaybeNullWhen(false)] out TValue value)
        {
            value = default;

            if (!Entries.TryGetValue(key, out var rawvalue))
                return false;

            // No conversion is tried: a stored int read as long returns false.
            if (rawvalue is TValue _value)
            {
                value = _value;
                return true;
            }

            return false;
        }

        public ExtractionVariable[] GetExtractions(string name)
        {
            return Captures.Where(c => c.Name.IsLike(name)).ToArray();
        }

        public Object[] GetCaptures(string name)
        {
            var results = Captures.Where(c => c.Name.IsLike(name)).SelectMany( c => c.Captures ).ToArray();
            return results!;
        }

        public Object[] GetValues(string name)
        {
            var results = Captures.Where(c => c.Name.IsLike(name)).SelectMany(c => c.Values).ToArray();
            return results!;
        }

        public TValue[] GetValues<TValue>(string name)
        {
            var results = Captures.Where(c => c.Name.IsLike(name)).SelectMany(c => c.Values).OfType<TValue>().ToArray();
            return results;
        }

        public Object[] GetResults(string name)
        {
            var results = Captures.Where(c => c.Name.IsLike(name)).SelectMany(c => c.Results).ToArray();
            return results!;
        }

        /// <summary>
        /// Entries take precedence; for a string key whose entry is missing or of another type, the
        /// first captured value assignable to TValue is used.
        /// </summary>
        public bool TryGetValue<TValue>(object key, [MaybeNullWhen(false)] out TValue value)
        {
            if (Entries.TryGetValue(key, out var rawValue) && rawValue is TValue theValue)
            {
                value = theValue;
                return true;
            }

            if( key is string keyname )
            {
                var extractions = GetValues<TValue>(keyname);
                if (extractions.Any())
                {
                    value = extractions.First();
                    return true;
                }
            }

            value = default;
            return false;
        }

        public TValue SetEntry<TValue>(object key, TValue value)
        {
            if (value is not null)  // -V3095
                Entries[key] = value;
            else
                Entries.Remove(key);
            return value!;  // -V3113
        }

        /// <summary>
        /// The key is the static type argument, not the runtime type, so
        /// SetEntry&lt;object&gt;(text) stores under typeof(object), whereas the constructor would
        /// use typeof(string).
        /// </summary>
        public TValue SetEntry<TValue>(TValue value)
        {
            if (value is not null)  // -V3095
                Entries[typeof(TValue)] = value;
            else
                Entries.Remove(typeof(TValue));
            return value;  // -V3113
        }

        public TValue GetValue<TValue>(object key)
        {
            // Throws when neither the entries nor, for a string key, the captures give a value of
            // type TValue.
            if (!TryGetValue<TValue>(key, out var value))
                throw new KeyNotFoundException("Key has no value (of given type) in the dictionary");
            return value;
        }

        public bool ContainsKey(object key)
        {
            // A capture whose name matches counts even when it holds no values.
            return Entries.ContainsKey(key) || Captures.Any(c => key is string keystring && c.Name.IsLike(keystring));
        }

        /// <summary>
        /// The hash for strings comes from the same comparer as their equality, so keys that
        /// compare alike land in the same bucket; a string never equals a non-string key.
        /// </summary>
        class VariableReplacementContextComparer : IEqualityComparer<object>
        {
            private readonly Platform.Comparison.StringIsLikeEqualityComparer StringIsLikeEqualityComparer = new();

            public bool Equals(object? x, object? y)
            {
                if( x is string xstring )
                {
                    if( y is string ystring)
                    {
                        return StringIsLikeEqualityComparer.Equals(xstring, ystring);
                    }
                }

                return Object.Equals(x, y);
            }

            public int GetHashCode([DisallowNull] object obj)
            {
                if( obj is string objstring)
                    return StringIsLikeEqualityComparer.GetHashCode(objstring);

                return obj.GetHashCode();
            }
        }
    }
}
