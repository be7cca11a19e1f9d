/*
 * Finds the element type of a sequence type by searching for an IEnumerable<T> that the type
 * implements, falling back to the type itself when it finds none.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Platform.MessageBus.Rest.Master.Queryable
{
    internal static class TypeSystem
    {
        #region Methods

        /// <summary>
        /// Returns T of the IEnumerable&lt;T&gt; found. For example, List&lt;Order&gt; gives Order
        /// and Order[] gives Order, while string and int come back unchanged because no
        /// IEnumerable&lt;T&gt; is found for them.
        /// </summary>
        internal static Type GetElementType(this Type seqType)
        {
            Type result;

            Type ienum = FindIEnumerable(seqType);

            if (ienum == null)
                result = seqType;
            else
                result = ienum.GetGenericArguments()[0];

            return result;
        }

        /// <summary>
        /// The search runs in a fixed order: arrays, then the type's own generic arguments, then
        /// each interface recursively, then the base type chain, stopping at object. String is
        /// excluded up front so it is not treated as a sequence of char.
        /// </summary>
        private static Type FindIEnumerable(Type seqType)
        {
            if (seqType == null || seqType == typeof(string))
                return null;

            if (seqType.IsArray)
                return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());

            if (seqType.IsGenericType)
            {
                foreach (Type arg in seqType.GetGenericArguments())
                {
                    Type ienum = typeof(IEnumerable<>).MakeGenericType(arg);
                    if (ienum.IsAssignableFrom(seqType))
                        return ienum;
                }
            }

            Type[] ifaces = seqType.GetInterfaces();
            if (ifaces != null && ifaces.Length > 0)
            {
                foreach (Type iface in ifaces)
                {
                    Type ienum = FindIEnumerable(iface);
                    if (ienum != null)
                        return ienum;
                }
            }

            if (seqType.BaseType != null && seqType.BaseType != typeof(object))
                return FindIEnumerable(seqType.BaseType);

            return null;
        }

        #endregion Methods
    }
}
