/*
 * Wraps a caught DbUpdateException in its own max-length type, keeping its message and inner
 * exception and reading Entries from the wrapped exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Collections.Generic;

namespace Platform.EntityFramework
{
	public class PlatformDbContextMaxLengthException : DbUpdateException
	{
		private DbUpdateException SourceException;

		public PlatformDbContextMaxLengthException(DbUpdateException source) : base(source.Message, source.InnerException) => this.SourceException = source;

		public override IReadOnlyList<EntityEntry> Entries => this.SourceException.Entries;
	}
}
