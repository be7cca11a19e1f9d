/*
 * Shortens PlatformDbContext to one type argument by fixing the options type to DbOptions.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework
{
	public abstract class PlatformDbContext<TContext> : PlatformDbContext<TContext, Options.DbOptions> where TContext : PlatformDbContext<TContext, Options.DbOptions>
	{
		public PlatformDbContext(DbContextOptions options) : base(options)
		{
		}
	}
}
