/*
 * Finds the element type of a sequence type through the IEnumerable<T> it implements; types with
 * none return unchanged.
 */
using System.Linq.Expressions;

namespace Platform.MessageBus.Rest.Queryable
{
	internal static class TypeSystem
	{
		/// <summary>
		/// String is excluded, so string maps to string, not char; List&lt;int&gt; gives int.
		/// </summary>
		internal static Type GetElementType(this Type seqType)
		{
			Type ienum = FindIEnumerable(seqType);
			if (ienum == null) return seqType;
			return ienum.GetGenericArguments()[0];
		}
		private static Type FindIEnumerable(Type seqType)
		{
			if (seqType == null || seqType == typeof(string)) return null;
			// Here seqType.GetElementType() binds to Type's instance method, which wins over this
			// extension; int[] gives IEnumerable<int>.
			if (seqType.IsArray) return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());
			if (seqType.IsGenericType)
			{
				// For Dictionary<string,int> no generic argument fits, so the interface search
				// finds IEnumerable<KeyValuePair<string,int>>.
				foreach (Type arg in seqType.GetGenericArguments())
				{
					Type ienum = typeof(IEnumerable<>).MakeGenericType(arg);
					if (ienum.IsAssignableFrom(seqType)) return ienum;
				}
			}
			Type[] ifaces = seqType.GetInterfaces();
			if (ifaces != null && ifaces.Length > 0)
			{
				foreach (Type iface in ifaces)
				{
					Type ienum = FindIEnumerable(iface);
					if (ienum != null) return ienum;
				}
			}
			if (seqType.BaseType != null && seqType.BaseType != typeof(object))
			{
				return FindIEnumerable(seqType.BaseType);
			}
			return null;
		}
	}
}
