/*
 * Parses SQL Server duplicate-key errors out of a DbUpdateException and ties each one to the
 * tracked entry behind it. GetExceptionErrors reads every SqlError and parses the message of each
 * unique-index or unique-constraint violation with a regex. It then narrows the exception's
 * entries to the table named in the message. When more than one entry remains, it matches their
 * key or index values against the value text. The Format helpers render values in the form that
 * comparison expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Platform.EntityFramework.Models;
using Platform.Extensions;

namespace Platform.EntityFramework.ExceptionProcessing
{
    public static class DbUpdateExceptionExtensions
    {
        private static Regex SqlCannotInsertDuplicateKeyUniqueIndexRegex = new Regex(@"(.*)('(?<scheme>.+)[.](?<table>.+)')(.*)('(?<index>.+)')(.*)([(](?<value>.+)[)])");
        private static Regex SqlCannotInsertDuplicateKeyUniqueConstraintRegex = new Regex(@"(.*)('(?<index>.+)')(.*)('(?<scheme>.+)[.](?<table>.+)')(.*)([(](?<value>.+)[)])");

        private const int SqlReferenceConstraint = 547;
        private const int SqlCannotInsertNull = 515;
        private const int SqlCannotInsertDuplicateKeyUniqueIndex = 2601;
        private const int SqlCannotInsertDuplicateKeyUniqueConstraint = 2627;
        private const int SqlArithmeticOverflow = 8115;
        private const int SqlStringOrBinaryDataWouldBeTruncated = 8152;
        private const int SqlDeadlock = 1205;

        public static IEnumerable<DbUpdateExceptionError> GetExceptionErrors(this DbUpdateException ex)
        {
            // A lazy iterator: nothing runs until it is enumerated, and a base exception that is
            // not a SqlException yields an empty sequence.
            if (ex.GetBaseException() is not SqlException { } sqlException) yield break;

            foreach (SqlError sqlError in sqlException.Errors.Cast<SqlError>())
            {
                switch (sqlError.Number)
                {
                    case SqlCannotInsertDuplicateKeyUniqueIndex:
                    {
                        // An error whose message does not match the regex is skipped, not
                        // reported.
                        if (CreateSqlCannotInsertDuplicateKeyUniqueIndexError(ex, sqlError) is { } error)
                        {
                            yield return error;
                        }

                        break;
                    }
                    case SqlCannotInsertDuplicateKeyUniqueConstraint:
                    {
                        if (CreateSqlCannotInsertDuplicateKeyUniqueConstraintError(ex, sqlError) is { } error)
                        {
                            yield return error;
                        }

                        break;
                    }
                    default:
                    {
                        break;
                    }
                }
            }
        }

        private static DbUpdateExceptionError? CreateSqlCannotInsertDuplicateKeyUniqueIndexError(DbUpdateException ex, SqlError error)
        {
            var match = SqlCannotInsertDuplicateKeyUniqueIndexRegex.Match(error.Message);
            if (!match.Success) return null;

            var result = new DbUpdateExceptionError
            {
                Scheme = match.Groups["scheme"].Value,
                Table = match.Groups["table"].Value,
                Index = match.Groups["index"].Value,
                Value = match.Groups["value"].Value
            };

            // A deferred query, re-run by each Count and First below; table names are compared
            // with IsLike against the parsed table.
            var matchedEntries = ex.Entries.Where(e => e.Metadata.GetTableName().IsLike(result.Table));

            if (matchedEntries.Count() > 0)
            {
                // Index metadata comes from the first matched entry's entity type, matched by
                // exact database name. If none matches, Entry and ConflictingIndex stay null.
                result.ConflictingIndex = matchedEntries.First().Metadata.GetIndexes().FirstOrDefault(i =>
                    i.GetDatabaseName() == result.Index);

                if (result.ConflictingIndex != null)
                {
                    if (matchedEntries.Count() > 1)
                    {
                        // When the table has several tracked rows, picks the one whose unique
                        // index values, formatted by FormatAsDbValues, match the message value;
                        // null if none do.
                        result.Entry = matchedEntries.FirstOrDefault(e => e.HasMatchingIndexValues(result.ConflictingIndex, result.Value));
                    }
                    else
                    {
                        result.Entry = matchedEntries.FirstOrDefault();
                    }
                }
            }

            return result;
        }

        public static bool HasMatchingKeyValues(this EntityEntry entry, string values)
        {
            // Joins primary key values with ", " in their plain string form, without
            // FormatAsDbValue's handling of null and bool.
            var primaryKeyValues = entry.GetPropertyValues(entry.Metadata.FindPrimaryKey().Properties);

            return string.Join(", ", primaryKeyValues).IsLike(values);
        }

        private static DbUpdateExceptionError? CreateSqlCannotInsertDuplicateKeyUniqueConstraintError(DbUpdateException ex, SqlError error)
        {
            var match = SqlCannotInsertDuplicateKeyUniqueConstraintRegex.Match(error.Message);
            if (!match.Success) return null;

            var result = new DbUpdateExceptionError
            {
                Scheme = match.Groups["scheme"].Value,
                Table = match.Groups["table"].Value,
                Index = match.Groups["index"].Value,
                Value = match.Groups["value"].Value
            };

            var matchedEntries = ex.Entries.Where(e => e.Metadata.GetTableName().IsLike(result.Table));

            // ConflictingIndex is never set here; when the table has several tracked rows, the
            // entry is chosen by primary key values instead.
            if (matchedEntries.Count() > 1)
            {
                result.Entry = matchedEntries.FirstOrDefault(e => e.HasMatchingKeyValues(result.Value));
            }
            else
            {
                result.Entry = matchedEntries.FirstOrDefault();
            }

            return result;
        }

        public static bool HasMatchingIndexValues(this EntityEntry entry, IIndex index, string values)
        {
            return FormatAsDbValues(entry.GetUniqueKeyValues(index)).IsLike(values);
        }

        /// <summary>
        /// Example: the values 42, true and null format as "42, 1, &lt;NULL&gt;".
        /// </summary>
        public static string FormatAsDbValues(object[] values)
        {
            return string.Join(", ", values.Select(v => FormatAsDbValue(v)));
        }

        public static string FormatAsDbValue(object value)
        {
            if (value is null) return "<NULL>";
            if (value is bool b) return b ? "1" : "0";

            return value.ToString();
        }
    }
}
