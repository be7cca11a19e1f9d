/*
 * Typed wrapper thrown for SQL Server deadlocks and for SQLite busy or locked results.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Exceptions;

public class DbUpdateDeadlockException : DbUpdateExceptionWrapper
{
	public DbUpdateDeadlockException(DbUpdateException source) : base(source) { }
}
