/*
 * Wraps a DbUpdateConcurrencyException, so handlers for that base type still catch it; message,
 * inner exception and Entries all come from the wrapped source.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Collections.Generic;

namespace Platform.EntityFramework
{
	public class PlatformDbContextConcurrencyException : DbUpdateConcurrencyException
	{
		private DbUpdateConcurrencyException SourceException;

		public PlatformDbContextConcurrencyException(DbUpdateConcurrencyException source) : base(source.Message, source.InnerException) => this.SourceException = source;

		public override IReadOnlyList<EntityEntry> Entries => this.SourceException.Entries;
	}
}
