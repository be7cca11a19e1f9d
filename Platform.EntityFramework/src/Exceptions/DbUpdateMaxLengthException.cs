/*
 * Typed wrapper for data that is too long for a SQL Server column or too big for SQLite.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Exceptions;

public class DbUpdateMaxLengthException : DbUpdateExceptionWrapper
{
	public DbUpdateMaxLengthException(DbUpdateException source) : base(source) { }
}
