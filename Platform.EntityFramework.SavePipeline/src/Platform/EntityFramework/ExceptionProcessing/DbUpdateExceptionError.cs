/*
 * One duplicate-key error parsed from a SQL Server message: the captured schema, table, index and
 * value text, plus the tracked entry and index matched to it when found.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Platform.EntityFramework.ExceptionProcessing
{
    public class DbUpdateExceptionError
    {
        public string Scheme { get; set; }

        public string Table { get; set; }

        public string Index { get; set; }

        public string Value { get; set; }

        public EntityEntry Entry { get; set; }

        public IIndex ConflictingIndex { get; set; }
    }
}
