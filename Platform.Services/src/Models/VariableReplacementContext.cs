/*
 * A per-call property bag keyed by objects, used to pass values such as services through
 * replacement calls. String keys are compared with StringIsLikeEqualityComparer and all other keys
 * with object.Equals. Values are usually stored under a Type so that Get<TValue>() can find them.
 */
using Platform.Comparison;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Platform.Models
{
    public class VariableReplacementContext : Dictionary<object, object>
    {
        private class VariableReplacementContextComparer : IEqualityComparer<object>
        {
            private readonly StringIsLikeEqualityComparer StringIsLikeEqualityComparer = new();

            /// <summary>
            /// Two strings use the string comparer; any mix of types, such as a string and a Type,
            /// falls back to object.Equals.
            /// </summary>
            public bool Equals(object? x, object? y)
            {
                if (x is string s_x &&
                    y is string s_y)
                {
                    return this.StringIsLikeEqualityComparer.Equals(s_x, s_y);
                }

                return object.Equals(x, y);
            }

            /// <summary>
            /// Must agree with Equals: strings are hashed by the same string comparer, so keys it
            /// treats as equal land in the same bucket.
            /// </summary>
            public int GetHashCode([DisallowNull] object obj)
            {
                if (obj is string str)
                {
                    return this.StringIsLikeEqualityComparer.GetHashCode(str);
                }

                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// Each argument is stored under its runtime type, so only a later argument of the same
        /// type overwrites an earlier one.
        /// </summary>
        public VariableReplacementContext(params object[] arguments)
            : base(new VariableReplacementContextComparer())
        {
            foreach (var arg in arguments)
            {
                // A null argument maps to typeof(object), and Set then removes that key instead of
                // storing null.
                this.Set(arg?.GetType() ?? typeof(object), arg);
            }
        }

        public object? Get(object key)
        {
            if (!this.TryGetValue(key, out var value))
            {
                return null;
            }

            return value;
        }

        public TValue? Get<TValue>(object key)
        {
            if (!this.TryGetValue(key, out var value))
            {
                return default;
            }

            // The cast throws InvalidCastException when the stored value is not a TValue, for
            // example when a boxed int is read as long.
            return (TValue)value;
        }

        public TValue? Get<TValue>()
        {
            // Lookup is by exact Type: a List<int> passed to the constructor is stored under
            // List<int>, so Get<IEnumerable<int>>() misses it.
            if (!this.TryGetValue(typeof(TValue), out var value))
            {
                return default;
            }

            return (TValue)value;
        }

        /// <summary>
        /// Set never stores null; a null value removes the key and is returned as given.
        /// </summary>
        public TValue? Set<TValue>(object key, TValue? value)
        {
            if (value is not null)
            {
                this[key] = value;
            }
            else
            {
                this.Remove(key);
            }

            return value;
        }

        public TValue? Set<TValue>(TValue? value)
        {
            if (value is not null)
            {
                // The key is the compile-time TValue, unlike the constructor's runtime type:
                // Set<object>("x") stores under typeof(object).
                this[typeof(TValue)] = value;
            }
            else
            {
                this.Remove(typeof(TValue));
            }

            return value;
        }
    }
}
