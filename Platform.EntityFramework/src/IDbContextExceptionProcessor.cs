/*
 * Translates a failed save: implementations throw a typed exception or return.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework
{
	public interface IDbContextExceptionProcessor
	{
		void ProcessException(DbUpdateException ex);
	}
}
