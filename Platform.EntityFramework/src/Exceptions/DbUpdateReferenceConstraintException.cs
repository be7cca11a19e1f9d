/*
 * Typed wrapper for foreign-key violations. It can also be built from a single entry with no
 * source exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Platform.EntityFramework.Exceptions;

public class DbUpdateReferenceConstraintException : DbUpdateExceptionWrapper
{
	private IReadOnlyList<EntityEntry> _Entries;

	public DbUpdateReferenceConstraintException(DbUpdateException source) : base(source) { }
	public DbUpdateReferenceConstraintException(EntityEntry entry) { _Entries = new List<EntityEntry>(new[] { entry }); }

	/// <summary>
	/// An entry given directly takes precedence over the source's entries.
	/// </summary>
	public override IReadOnlyList<EntityEntry> Entries => _Entries ?? base.Entries;
}
