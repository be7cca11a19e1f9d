/*
 * Translates a failed EF Core save into platform exceptions by inspecting the innermost exception:
 * SQL Server errors are matched by error number, SQLite errors by primary code and then by
 * extended code. ProcessException throws the mapped exception built from the original
 * DbUpdateException, and returns normally when nothing matches, leaving the caller to deal with
 * the original.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

using Platform.DependencyInjection;


namespace Platform.EntityFramework.Services;


[Singleton(typeof(IExceptionProcessingService))]
class ExceptionProcessingService : IExceptionProcessingService
{
    private const int SqlReferenceConstraint                     = 547;
    private const int SqlCannotInsertNull                        = 515;
    private const int SqlCannotInsertDuplicateKeyUniqueIndex     = 2601;
    private const int SqlCannotInsertDuplicateKeyUniqueConstraint = 2627;
    private const int SqlArithmeticOverflow                      = 8115;
    private const int SqlStringOrBinaryDataWouldBeTruncated      = 8152;
    private const int SqlDeadlock                                = 1205;


    public void ProcessException(DbUpdateException ex)
    {
        // This check runs before the mapping, so anything it throws pre-empts the switch below.
        PlatformDbContextSqlConnectionCertificateError.ThrowOnError(ex);

        // GetBaseException follows InnerException to the innermost exception, so a provider
        // exception nested at any depth is the one matched rather than the DbUpdateException
        // itself.
        switch(ex.GetBaseException())
        {
        case SqlException { Number: SqlReferenceConstraint }:                      throw new PlatformDbContextReferenceConstraintException(ex);
        case SqlException { Number: SqlCannotInsertNull }:                         throw new PlatformDbContextCannotInsertNullException(ex);
        case SqlException { Number: SqlCannotInsertDuplicateKeyUniqueIndex }:      throw new PlatformDbContextUniqueIndexException(ex);
        case SqlException { Number: SqlCannotInsertDuplicateKeyUniqueConstraint }: throw new PlatformDbContextUniqueConstraintException(ex);
        case SqlException { Number: SqlArithmeticOverflow }:                       throw new PlatformDbContextArithmeticOverflowException(ex);
        case SqlException { Number: SqlStringOrBinaryDataWouldBeTruncated }:       throw new PlatformDbContextMaxLengthException(ex);
        case SqlException { Number: SqlDeadlock }:                                 throw new PlatformDbContextDeadlockException(ex);
        
        
        // These two SQLite primary codes are reported as the same deadlock exception as the SQL
        // Server deadlock number.
        case SqliteException { SqliteErrorCode: 6 or 5 }:             throw new PlatformDbContextDeadlockException(ex);
        // For these primary codes the extended code decides the mapping, and an unrecognised one
        // yields null, so break leaves the method without throwing.
        case SqliteException { SqliteErrorCode: 19 or 18 } exception:
            var processed = ProcessSqliteException(ex, exception);
            if( processed is not null ) throw processed;
            break;
        }
    }

    private static Exception ProcessSqliteException(DbUpdateException ex, SqliteException exception)
    {
        // The extended code is matched exactly, and any value not in this table returns null.
        return exception.SqliteExtendedErrorCode switch
        {
          18   => new PlatformDbContextMaxLengthException( ex ),
          1299 => new PlatformDbContextCannotInsertNullException( ex ),
          2067 => new PlatformDbContextUniqueConstraintException( ex ),   // UNIQUE constraint failed; table.column
          1555 => new PlatformDbContextUniqueIndexException( ex ),
          787  => new PlatformDbContextReferenceConstraintException( ex ), // FOREIGN KEY constraint failed
          _    => null
        }; 
    }
}
