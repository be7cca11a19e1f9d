namespace Platform.MessageBus.Queryable {
    using System;
    using System.Linq;
    using System.Collections.Generic;

    /// <summary>
    /// Provides basic facilities to import and export types and expressions from the .net framework instrumentation SYSTEM.
    /// </summary>
    internal static class TypeSystem {
        /// <summary>
        /// Gets the type of the element of.
        /// </summary>
        /// <returns>The element type.</returns>
        /// <param name="seqType">Sequence type to retrieve the element type from.</param>
        internal static Type GetElementType(this Type seqType) {
            // A type that is not a sequence is returned as it is. For example, int gives int and
            // List<int> gives int.
            Type ienum = FindIEnumerable(seqType);
            if (ienum == null) return seqType;
            return ienum.GetGenericArguments()[0];
        }

        private static Type FindIEnumerable(Type seqType) {
            // A string is treated as a scalar, not as a sequence of char.
            if (seqType == null || seqType == typeof(string))
                return null;
            if (seqType.IsArray)
                return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());
            // Generic arguments are tried in order, and the first T for which IEnumerable<T> is
            // assignable wins. Dictionary<K,V> matches none of them and resolves through its
            // interfaces to KeyValuePair<K,V>.
            if (seqType.IsGenericType) {
                foreach (Type arg in seqType.GetGenericArguments()) {
                    Type ienum = typeof(IEnumerable<>).MakeGenericType(arg);
                    if (ienum.IsAssignableFrom(seqType)) {
                        return ienum;
                    }
                }
            }
            Type[] ifaces = seqType.GetInterfaces();
            if (ifaces != null && ifaces.Length > 0) {
                foreach (Type iface in ifaces) {
                    Type ienum = FindIEnumerable(iface);
                    if (ienum != null) return ienum;
                }
            }
            // The base-class walk stops at object, which implements no IEnumerable<T>.
            if (seqType.BaseType != null && seqType.BaseType != typeof(object)) {
                return FindIEnumerable(seqType.BaseType);
            }
            return null;
        }
    }
}
