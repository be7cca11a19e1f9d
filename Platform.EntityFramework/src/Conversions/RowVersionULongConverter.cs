/*
 * Stores a ulong as an 8-byte array and reads it back. The byte order that BitConverter produces
 * is reversed in both directions, so on a little-endian machine the stored array is big-endian.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Platform.EntityFramework.Conversions
{
	public class RowVersionULongConverter : ValueConverter<ulong, byte[]>
	{
		public RowVersionULongConverter() : base(ToBytes(), ToULong()) { }

		private static Expression<Func<ulong, byte[]>> ToBytes() => value => ReverseLong(BitConverter.GetBytes(value));

		private static Expression<Func<byte[], ulong>> ToULong()
		{
			var param = Expression.Parameter(typeof(byte[]), "value");
			// Built by hand as an expression tree so that a length check can come before the
			// reversal. Any array whose length is not 8, including an empty one, converts to 0
			// instead of reaching ReverseLong.
			return Expression.Lambda<Func<byte[], ulong>>(
				Expression.Condition(
				Expression.NotEqual(
					Expression.ArrayLength(param),
					Expression.Constant(sizeof(ulong), typeof(int))),
				Expression.Constant(0ul, typeof(ulong)),
				Expression.Call(
					null,
					typeof(BitConverter).GetMethod(nameof(BitConverter.ToUInt64), new[] { typeof(byte[]), typeof(int) })!,
					Expression.Call(
					null,
					typeof(RowVersionULongConverter).GetMethod(nameof(ReverseLong), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null, new[] { typeof(byte[]) }, null)!,
					param),
					Expression.Constant(0, typeof(int)))),
				param);
		}

		private static byte[] ReverseLong(byte[] bytes)
		{
			// Returns a new array holding the first eight bytes in reverse order; for example,
			// bytes 01 02 03 04 05 06 07 08 become 08 07 06 05 04 03 02 01.
			return new byte[] { bytes[7], bytes[6], bytes[5], bytes[4], bytes[3], bytes[2], bytes[1], bytes[0] };
		}
	}
}
