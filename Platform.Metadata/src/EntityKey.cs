/*
 * Holds a composite key as an ordered array of values. Two keys are equal when their values match
 * element by element in the same order, and the == and != operators follow that rule, with null on
 * either side allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Platform.Metadata;

namespace Platform.Metadata
{
    public sealed class EntityKey
    {
        public EntityKey(params object[] values)
        {
            Values = values;
        }

        public EntityKey(IEnumerable<object> values)
        {
            Values = values.ToArray();
        }

        public object[] Values { get; init; }

        public object this[int index] => Values[index];

        /// <summary>
        /// Element hashes are XORed, and a fixed constant stands in for null. Order is ignored, so
        /// [1,2] and [2,1] hash alike though unequal, and [5,5] hashes to 0. An empty Values array
        /// makes Aggregate throw InvalidOperationException.
        /// </summary>
        public override int GetHashCode() => Values.Select(v => v != null ? v.GetHashCode() : 1437226410).Aggregate((a, b) => a ^ b);

        public override bool Equals(object obj) => obj is EntityKey key && key.Values.SequenceEqual(Values);

        public override string ToString() => Values.ToString(",", "[{0}]");

        public static bool operator ==(EntityKey left, EntityKey right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(EntityKey left, EntityKey right) => left is null ? right is not null : !left.Equals(right);
    }
}
