/*
 * Wraps a caught DbUpdateException in its own save-changes type, keeping its message and inner
 * exception and reading Entries from the wrapped exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Collections.Generic;

namespace Platform.EntityFramework
{
	public class PlatformDbContextSaveChangesException : DbUpdateException
	{
		private DbUpdateException SourceException;

		public PlatformDbContextSaveChangesException(DbUpdateException source) : base(source.Message, source.InnerException) => this.SourceException = source;

		public override IReadOnlyList<EntityEntry> Entries => this.SourceException.Entries;
	}
}
