/*
 * Converts a DateTimeOffset to its UTC DateTime for storage and back again. Read values therefore
 * always come back with a zero offset, and the original offset is lost.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Platform.EntityFramework.Conversions
{
	public class DateTimeOffsetUtcDateTimeConverter : ValueConverter<DateTimeOffset, DateTime>
	{
		public DateTimeOffsetUtcDateTimeConverter() : base(ToDateTime(), ToDateTimeOffset()) { }
		private static Expression<Func<DateTimeOffset, DateTime>> ToDateTime() => value => value.UtcDateTime;
		private static Expression<Func<DateTime, DateTimeOffset>> ToDateTimeOffset() => value => new DateTimeOffset(value, TimeSpan.Zero);
	}
}
