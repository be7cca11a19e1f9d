/*
 * Turns a failed EF Core save into one of the typed DbUpdate exceptions by reading the provider
 * error code on the innermost exception, from either SQL Server or SQLite. ProcessException either
 * throws a translated exception or returns normally. When it returns, it has thrown nothing, and
 * the caller is left to deal with the original exception. SQL Server errors are matched on their
 * error number. SQLite errors are matched on the primary code first and then on the extended code.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;

namespace Platform.EntityFramework.Exceptions
{
	[Singleton]
	internal class DbContextExceptionProcessor : IDbContextExceptionProcessor
	{
		/// <summary>
		/// SQL Server error numbers, matched against SqlException.Number.
		/// </summary>
		private const int SqlReferenceConstraint = 547;
		private const int SqlCannotInsertNull = 515;
		private const int SqlCannotInsertDuplicateKeyUniqueIndex = 2601;
		private const int SqlCannotInsertDuplicateKeyUniqueConstraint = 2627;
		private const int SqlArithmeticOverflow = 8115;
		private const int SqlStringOrBinaryDataWouldBeTruncated = 8152;
		private const int SqlDeadlock = 1205;

		/// <summary>
		/// SQLite primary result codes. The constraint codes below are extended codes whose low
		/// byte is SQLITE_CONSTRAINT; for example, 787 = 3 × 256 + 19 and 2067 = 8 × 256 + 19.
		/// </summary>
		private const int SQLITE_BUSY = 5;
		private const int SQLITE_LOCKED = 6;
		private const int SQLITE_TOOBIG = 18;
		private const int SQLITE_CONSTRAINT = 19;
		private const int SQLITE_CONSTRAINT_FOREIGNKEY = 787;
		private const int SQLITE_CONSTRAINT_NOTNULL = 1299;
		private const int SQLITE_CONSTRAINT_PRIMARYKEY = 1555;
		private const int SQLITE_CONSTRAINT_UNIQUE = 2067;

		public void ProcessException(DbUpdateException ex)
		{
			var sqlException = ex.GetBaseException() as SqlException;
			if (sqlException != null)
			{
				// Numbers not listed fall through. The SQLite check that follows cannot match a
				// SqlException, so the method then returns without throwing.
				switch (sqlException.Number)
				{
					case SqlReferenceConstraint:
						{
							throw new DbUpdateReferenceConstraintException(ex);
						}
					case SqlCannotInsertNull:
						{
							throw new DbUpdateCannotInsertNullException(ex);
						}
					case SqlCannotInsertDuplicateKeyUniqueIndex:
						{
							throw new DbUpdateUniqueIndexException(ex);
						}
					case SqlCannotInsertDuplicateKeyUniqueConstraint:
						{
							throw new DbUpdateUniqueConstraintException(ex);
						}
					case SqlArithmeticOverflow:
						{
							throw new DbUpdateArithmeticOverflowException(ex);
						}
					case SqlStringOrBinaryDataWouldBeTruncated:
						{
							throw new DbUpdateMaxLengthException(ex);
						}
					case SqlDeadlock:
						{
							throw new DbUpdateDeadlockException(ex);
						}
				}
			}

			var sqliteException = ex.GetBaseException() as SqliteException;
			if (sqliteException != null)
			{
				// Busy and locked results both become the same deadlock type that SQL Server error
				// 1205 produces.
				if (sqliteException.SqliteErrorCode == SQLITE_LOCKED || sqliteException.SqliteErrorCode == SQLITE_BUSY)
				{
					throw new DbUpdateDeadlockException(ex);
					
				}
				if (sqliteException.SqliteErrorCode == SQLITE_CONSTRAINT || sqliteException.SqliteErrorCode == SQLITE_TOOBIG)
				{
					// Only extended codes listed here are translated. The TOOBIG case matches when
					// the extended code is 18. Other constraint kinds, such as CHECK, fall through
					// to the return.
					switch (sqliteException.SqliteExtendedErrorCode)
					{
						case SQLITE_TOOBIG:
						{
							throw new DbUpdateMaxLengthException(ex);
						}
						case SQLITE_CONSTRAINT_NOTNULL:
						{
							throw new DbUpdateCannotInsertNullException(ex);
						}
						case SQLITE_CONSTRAINT_UNIQUE:
						{
							throw new DbUpdateUniqueConstraintException(ex);
						}
						// A primary-key violation maps to the unique-index type and a UNIQUE
						// violation to the unique-constraint type, so which wrapper is thrown
						// depends on this pairing.
						case SQLITE_CONSTRAINT_PRIMARYKEY:
						{
							throw new DbUpdateUniqueIndexException(ex);
						}
						case SQLITE_CONSTRAINT_FOREIGNKEY:
						{
							throw new DbUpdateReferenceConstraintException(ex);
						}

					}
					// Any other SQLite code returns here too, without throwing.
					return;
				}
			}
		}
	}
}
