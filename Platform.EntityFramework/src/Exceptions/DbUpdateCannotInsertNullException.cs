/*
 * Typed wrapper for saves that tried to write NULL into a non-nullable column.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Exceptions;

public class DbUpdateCannotInsertNullException : DbUpdateExceptionWrapper
{
	public DbUpdateCannotInsertNullException(DbUpdateException source) : base(source) { }
}
