/*
 * Wraps a caught DbUpdateException in its own cannot-insert-null type, keeping its message and
 * inner exception and reading Entries from the wrapped exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Collections.Generic;

namespace Platform.EntityFramework
{
	public class PlatformDbContextCannotInsertNullException : DbUpdateException
	{
		private DbUpdateException SourceException;

		public PlatformDbContextCannotInsertNullException(DbUpdateException source) : base(source.Message, source.InnerException) => this.SourceException = source;

		public override IReadOnlyList<EntityEntry> Entries => this.SourceException.Entries;
	}
}
