/*
 * Typed wrapper for saves that failed with arithmetic overflow; it adds nothing to the base.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Exceptions;

public class DbUpdateArithmeticOverflowException : DbUpdateExceptionWrapper
{
	public DbUpdateArithmeticOverflowException(DbUpdateException source) : base(source) { }
}
