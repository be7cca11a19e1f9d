/*
 * Wraps a DbUpdateException for truncated data, keeping its message and inner exception and
 * forwarding Entries to the source, since the base constructor used takes no entries.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Platform.EntityFramework.ExceptionProcessing
{
    public class DbUpdateMaxLengthException : DbUpdateException
    {
        private DbUpdateException SourceException;

        public DbUpdateMaxLengthException(DbUpdateException source) : base(source.Message, source.InnerException)
        {
            SourceException = source;
        }

        public override IReadOnlyList<EntityEntry> Entries => SourceException.Entries;
    }
}
