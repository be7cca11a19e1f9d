/*
 * Wraps a DbUpdateException, or is built around a single EntityEntry, and reports the affected
 * entries through Entries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Collections.Generic;

namespace Platform.EntityFramework
{
	public class PlatformDbContextReferenceConstraintException : DbUpdateException
	{
		private readonly DbUpdateException SourceException;

		private readonly IReadOnlyList<EntityEntry> _Entries;

		public PlatformDbContextReferenceConstraintException(DbUpdateException source) : base(source.Message, source.InnerException) => this.SourceException = source;

		/// <summary>
		/// The base message is empty here and only _Entries is set, so SourceException stays null.
		/// </summary>
		public PlatformDbContextReferenceConstraintException(EntityEntry entry) :  base("")
		{
			this._Entries = new List<EntityEntry>(new EntityEntry [] { entry });
		}

		/// <summary>
		/// Prefers the single entry, then the wrapped exception's entries, and otherwise returns an
		/// empty list.
		/// </summary>
		public override IReadOnlyList<EntityEntry> Entries => _Entries ?? SourceException?.Entries ?? new List<EntityEntry>();
	}
}
