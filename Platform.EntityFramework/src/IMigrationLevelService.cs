using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework
{
	/// <remarks>
	/// Must call <see cref="LoadMigrationsAsync"/> prior to access.
	/// </remarks>
	public interface IMigrationLevelService<TContext> where TContext : DbContext
	{
		/// <remarks>
		/// Must call <see cref="LoadMigrationsAsync"/> prior to access.
		/// </remarks>
		string ShortMigrationName { get; }
		/// <remarks>
		/// Must call <see cref="LoadMigrationsAsync"/> prior to access.
		/// </remarks>
		string FullMigrationName { get; }

		/// <summary>
		/// Must complete before the names or checks are used.
		/// </summary>
		Task LoadMigrationsAsync(CancellationToken cancellationToken);
		bool HasMigrationsOnOrAfter(DateTime migrationDateTime);
		bool HasMigrationsOnOrAfter(string migrationName);
	}
}
