/*
 * Marks a failed update as a reference-constraint violation, built either around an existing
 * DbUpdateException or around a single entry.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Collections.Generic;

namespace Platform.EntityFramework.ExceptionProcessing
{
    public class DbUpdateReferenceConstraintException : DbUpdateException
    {
        private DbUpdateException SourceException;

        private IReadOnlyList<EntityEntry> _Entries;

        /// <summary>
        /// Leaves _Entries null, so Entries falls back to the wrapped exception's list.
        /// </summary>
        public DbUpdateReferenceConstraintException(DbUpdateException source) : base(source.Message, source.InnerException)
        {
            SourceException = source;
        }

        public DbUpdateReferenceConstraintException(EntityEntry entry) : base("")
        {
            _Entries = new List<EntityEntry>(new [] { entry });
        }

        public override IReadOnlyList<EntityEntry> Entries
        {
            // Uses the single-entry list when it was given, otherwise the source exception's
            // entries.
            get => _Entries ?? SourceException.Entries;
        }

    }

}
