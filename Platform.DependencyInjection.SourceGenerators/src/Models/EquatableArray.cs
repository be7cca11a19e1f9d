/*
 * Wraps an array so that two instances are equal when their elements are equal in order, letting
 * records that hold it compare by content rather than by reference. A default instance holds no
 * array and behaves as empty: Count is 0, AsSpan is empty and enumeration yields nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Platform.DependencyInjection.SourceGenerators.Models
{
    public readonly struct EquatableArray<T>
        : IEquatable<EquatableArray<T>>, IEnumerable<T>
    where T : IEquatable<T>
    {
        private readonly T[]? _array;

        /// <summary>
        /// The array is stored without copying, so changing it afterwards changes this value's
        /// equality and hash.
        /// </summary>
        public EquatableArray(T[] array)
        {
            _array = array;
        }

        public int Count => _array?.Length ?? 0;

        public static bool operator ==(EquatableArray<T> left, EquatableArray<T> right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(EquatableArray<T> left, EquatableArray<T> right)
        {
            return !left.Equals(right);
        }

        public bool Equals(EquatableArray<T> array)
        {
            return AsSpan().SequenceEqual(array.AsSpan());
        }

        public override bool Equals(object? obj)
        {
            return obj is EquatableArray<T> array && Equals(array);
        }

        public override int GetHashCode()
        {
            if (_array is not { } array)
            {
                return 0;
            }

            // Element hashes are folded in order, so equal sequences hash alike and order matters.
            // Elements hashing to 1 and 2 give (17*31+1)*31+2 = 16370.
            var hashCode = 17;

            foreach (T t in array)
            {
                hashCode = unchecked(hashCode * 31 + (t?.GetHashCode() ?? 0));
            }

            return hashCode;
        }

        public ReadOnlySpan<T> AsSpan() => _array.AsSpan();

        public T[]? AsArray() => _array;

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)(_array ?? Array.Empty<T>())).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<T>)(_array ?? Array.Empty<T>())).GetEnumerator();
    }
}
