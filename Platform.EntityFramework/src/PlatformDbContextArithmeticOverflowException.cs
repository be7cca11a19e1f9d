/*
 * Wraps a caught DbUpdateException in its own arithmetic-overflow type, keeping its message and
 * inner exception and reading Entries from the wrapped exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Collections.Generic;

namespace Platform.EntityFramework
{
	public class PlatformDbContextArithmeticOverflowException : DbUpdateException
	{
		private DbUpdateException SourceException;

		public PlatformDbContextArithmeticOverflowException(DbUpdateException source) : base(source.Message, source.InnerException) => this.SourceException = source;

		public override IReadOnlyList<EntityEntry> Entries => this.SourceException.Entries;
	}
}
