/*
 * A save-pipeline step that runs the rest of the pipeline and turns SQL Server or SQLite errors
 * into typed DbUpdateException subclasses. It hands control to the next step along with the
 * remaining steps, catches any DbUpdateException except a concurrency one, and looks at the
 * innermost exception's error number. A recognised number throws the matching wrapper, which keeps
 * the original message, inner exception and entries. An unrecognised number lets the original be
 * rethrown. Deadlock and busy errors become DbUpdateDeadlockException, a type
 * DatabaseExceptionResolver retries.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.EntityFramework.SavePipeline;
using System.Collections.Generic;
using System.Linq;

namespace Platform.EntityFramework.ExceptionProcessing
{
    [Singleton]
    public class DbContextSavePipelineSqlExceptionProcessingStep : IDbContextSavePipeline
    {
        private const int SqlReferenceConstraint = 547;
        private const int SqlCannotInsertNull = 515;
        private const int SqlCannotInsertDuplicateKeyUniqueIndex = 2601;
        private const int SqlCannotInsertDuplicateKeyUniqueConstraint = 2627;
        private const int SqlArithmeticOverflow = 8115;
        private const int SqlStringOrBinaryDataWouldBeTruncated = 8152;
        private const int SqlDeadlock = 1205;



        /// <summary>
        /// The remaining steps must hold at least one step, because First() throws on an empty
        /// sequence. The state manager appends itself last, so in a pipeline it builds this step is
        /// never at the end.
        /// </summary>
        public async Task<int> SaveChangesAsync(DbContext context, DateTimeOffset now, IEnumerable<IDbContextSavePipeline> pipeline, CancellationToken cancellationToken)
        {
            try
            {
                return await pipeline.First().SaveChangesAsync(context, now, pipeline.Skip(1), cancellationToken);
            }
            catch (DbUpdateException ex) when (ex is not DbUpdateConcurrencyException)
            {
                ProcessException(ex);

                // Reached only when ProcessException did not throw, meaning the error number was
                // not recognised; rethrows with the original stack.
                throw;
            }
        }

        private void ProcessException(DbUpdateException ex)
        {
            // GetBaseException returns the innermost exception, so a SqlException wrapped at any
            // depth is found.
            if (ex.GetBaseException() is SqlException { } sqlException)
            {
                switch (sqlException.Number)
                {
                    case SqlReferenceConstraint:
                        throw new DbUpdateReferenceConstraintException(ex);

                    case SqlCannotInsertNull:
                        throw new DbUpdateCannotInsertNullException(ex);

                    case SqlCannotInsertDuplicateKeyUniqueIndex:
                        throw new DbUpdateUniqueIndexException(ex);

                    case SqlCannotInsertDuplicateKeyUniqueConstraint:
                        throw new DbUpdateUniqueConstraintException(ex);

                    case SqlArithmeticOverflow:
                        throw new DbUpdateArithmeticOverflowException(ex);
                            
                    case SqlStringOrBinaryDataWouldBeTruncated:
                        throw new DbUpdateMaxLengthException(ex);

                    case SqlDeadlock:
                        // The resolver retries both this wrapper and a raw SqlException with this
                        // number.
                        throw new DbUpdateDeadlockException(ex);
                    default:
                        break;
                }
            }

            if (ex.GetBaseException() is SqliteException { } sqliteException)
            {
                // Database is busy
                if (sqliteException.SqliteErrorCode is 6 or 5)
                {
                    throw new DbUpdateDeadlockException(ex);
                }

                // Constraint failed
                if (sqliteException.SqliteErrorCode is 19 or 18)
                {
                    // Only the extended code picks the wrapper; a constraint error with any other
                    // extended code falls through and the original is rethrown.
                    switch (sqliteException.SqliteExtendedErrorCode)
                    {
                        // MustBeDataTruncation
                        case 18:
                            throw new DbUpdateMaxLengthException(ex);

                        // Violation of NOT NULL constraint
                        case 1299:
                            throw new DbUpdateCannotInsertNullException(ex);

                        // Violation of UNIQUE constraint
                        case 2067:
                            throw new DbUpdateUniqueConstraintException(ex);

                        // Violation of PRIMARY KEY constraint
                        case 1555:
                            throw new DbUpdateUniqueIndexException(ex);

                        // Violation of FOREIGN KEY constraint
                        case 787:
                            throw new DbUpdateReferenceConstraintException(ex);

                        default:
                            break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keeps the source's message and inner exception, so GetBaseException still reaches the
    /// provider error. The base constructor takes no entries, so Entries is forwarded to the
    /// source.
    /// </summary>
    public class DbUpdateArithmeticOverflowException : DbUpdateException
    {
        private DbUpdateException SourceException;

        public DbUpdateArithmeticOverflowException(DbUpdateException source) : base(source.Message, source.InnerException)
        {
            SourceException = source;
        }

        public override IReadOnlyList<EntityEntry> Entries => SourceException.Entries;
    }

    /// <summary>
    /// Unlike the wrappers, takes only a message and an optional inner exception and forwards no
    /// entries.
    /// </summary>
    public class DbUpdateBusinessLogicException : DbUpdateException
    {
        public DbUpdateBusinessLogicException(string message) : base(message) { }

        public DbUpdateBusinessLogicException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class DbUpdateCannotInsertNullException : DbUpdateException
    {
        private DbUpdateException SourceException;

        public DbUpdateCannotInsertNullException(DbUpdateException source) : base(source.Message, source.InnerException)
        {
            SourceException = source;
        }

        public override IReadOnlyList<EntityEntry> Entries => SourceException.Entries;
    }

    public class DbUpdateDataChangedNotificationException : DbUpdateException
    {
        public DbUpdateDataChangedNotificationException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class DbUpdateDataChangingNotificationException : DbUpdateException
    {
        public DbUpdateDataChangingNotificationException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Thrown for SQL Server deadlocks and SQLite busy errors; the resolver treats it as retryable
    /// wherever it sits in the chain.
    /// </summary>
    public class DbUpdateDeadlockException : DbUpdateException
    {
        private DbUpdateException SourceException;

        public DbUpdateDeadlockException(DbUpdateException source) : base(source.Message, source.InnerException)
        {
            SourceException = source;
        }

        public override IReadOnlyList<EntityEntry> Entries => SourceException.Entries;
    }
}
