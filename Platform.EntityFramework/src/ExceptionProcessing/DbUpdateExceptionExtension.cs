using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Platform.EntityFramework.ExceptionProcessing;

/// <summary>The db update exception error.</summary>
public class DbUpdateExceptionError {
  /// <summary>Gets or sets the scheme.</summary>
  public string Scheme { get; set; } = null!;

  /// <summary>Gets or sets the table.</summary>
  public string Table { get; set; } = null!;

  /// <summary>Gets or sets the index.</summary>
  public string Index { get; set; } = null!;

  /// <summary>Gets or sets the value.</summary>
  public string Value { get; set; } = null!;

  /// <summary>Gets or sets the entry.</summary>
  public EntityEntry Entry { get; set; } = null!;

  /// <summary>Gets or sets the conflicting index.</summary>
  public IIndex? ConflictingIndex { get; set; } = null!;
}

/// <summary>The db update exception extensions.</summary>
public static class DbUpdateExceptionExtensions {
  /// <summary>Error numbers.</summary>
  /// <remarks>https://learn.microsoft.com/en-us/sql/relational-databases/errors-events/database-engine-errors-moved-to-sys-messages</remarks>
  const int SqlReferenceConstraint = 547;

  /// <summary>
  /// Only 2601 and 2627 are handled below; the other numbers are declared but not matched.
  /// </summary>
  const int SqlCannotInsertNull = 515;
  const int SqlCannotInsertDuplicateKeyUniqueIndex = 2601;
  const int SqlCannotInsertDuplicateKeyUniqueConstraint = 2627;
  const int SqlArithmeticOverflow = 8115;
  const int SqlStringOrBinaryDataWouldBeTruncated = 8152;
  const int SqlDeadlock = 1205;

  /// <summary>The sql cannot insert duplicate key uniqe index regex.</summary>
  /// <remarks>https://learn.microsoft.com/en-us/sql/relational-databases/errors-events/database-engine-events-and-errors</remarks>
  static Regex SqlCannotInsertDuplicateKeyUniqueIndexRegex = new(@"(.*)('(?<scheme>.+)[.](?<table>.+)')(.*)('(?<index>.+)')(.*)([(](?<value>.+)[)])");

  /// <summary>
  /// Quoted constraint name first, then the quoted schema.table, then the duplicate value in the
  /// last parentheses.
  /// </summary>
  static Regex SqlCannotInsertDuplicateKeyUniqueConstraintRegex = new(@"(.*?)('(?<index>.+?)')(.*?)('(?<scheme>.+?)[.](?<table>.+?)')(.*)([(](?<value>.+)[)])");

  /// <summary>Returns all exception errors.</summary>
  /// <param name="ex">The db update exception.</param>
  /// <returns>The collection of known exception errors.</returns>
  public static IEnumerable<DbUpdateExceptionError> GetExceptionErrors(this DbUpdateException ex) {
    // Only errors whose innermost exception is a SqlException produce results; anything else
    // yields an empty sequence.
    if (ex.GetBaseException() is not SqlException sqlException) {
      yield break;
    }

    // unique index error
    foreach (var error in sqlException.Errors.Cast<SqlError>()) {
      // A single SqlException can carry several errors, so one failure may yield several results;
      // other error numbers are ignored.
      switch (error.Number) {
        case SqlCannotInsertDuplicateKeyUniqueIndex: {
          var value = CreateSqlCannotInsertDuplicateKeyUniqueIndexError(ex, error);
          if (value != null) {
            yield return value;
          }
        }
          break;

        case SqlCannotInsertDuplicateKeyUniqueConstraint: {
          var value = CreateSqlCannotInsertDuplicateKeyUniqueConstraintError(ex, error);
          if (value != null) {
            yield return value;
          }
        }
          break;
      }
    }
  }

  /// <summary>
  /// Returns null when the message does not fit the pattern; Entry and ConflictingIndex stay unset
  /// when no tracked entry or index matches.
  /// </summary>
  static DbUpdateExceptionError? CreateSqlCannotInsertDuplicateKeyUniqueIndexError(DbUpdateException ex, SqlError error) {
    // cannot insert duplicate key row in object...
    var m = SqlCannotInsertDuplicateKeyUniqueIndexRegex.Match(error.Message);
    if (!m.Success) {
      return null;
    }

    var result = new DbUpdateExceptionError {
      Scheme = m.Groups["scheme"].Value,
      Table = m.Groups["table"].Value,
      Index = m.Groups["index"].Value,
      Value = m.Groups["value"].Value,
    };

    // Table names are compared with IsLike, not exact equality. Candidates are the failed entries
    // whose mapped table matches the one named in the message.
    var entries = ex.Entries.Where(e => ((IReadOnlyEntityType)e.Metadata).GetTableName().IsLike(result.Table));
    if (entries.Count() > 0) {
      // The index is looked up on the first candidate's entity type by its database name, e.g. a
      // name quoted in the message.
      result.ConflictingIndex = entries.First().Metadata.GetIndexes().FirstOrDefault(i => ((IReadOnlyIndex)i).GetDatabaseName() == result.Index);
      if (result.ConflictingIndex != null) {
        // With several candidates the entry is chosen by comparing its formatted index values with
        // the value text; one candidate is taken as is.
        if (entries.Count() > 1) {
          result.Entry = entries.FirstOrDefault(e => e.HasMatchingIndexValues(result.ConflictingIndex, result.Value));
        }
        else {
          result.Entry = entries.FirstOrDefault();
        }
      }
    }

    return result;
  }

  /// <summary>Returns a value indicating whether entity entry has matching primary key values.</summary>
  /// <param name="entry">The entry.</param>
  /// <param name="values">The values.</param>
  /// <returns><c>true</c> if it has matching primary key values; otherwise, <c>false</c>.</returns>
  public static bool HasMatchingKeyValues(this EntityEntry entry, string values) {
    // Keyless entity types never match.
    var key = entry.Metadata.FindPrimaryKey();
    if (key == null) {
      return false;
    }
    
    var entryValues = entry.GetPropertyValues(key.Properties);
    // Key values are joined with ", " to mirror the value list in the message, e.g. keys 5 and 7
    // become "5, 7".
    return (string.Join(", ", entryValues).IsLike(values));
  }

  /// <summary>
  /// Unlike the unique-index case, the constraint name is not resolved to a model index; the value
  /// is matched against the primary key.
  /// </summary>
  static DbUpdateExceptionError? CreateSqlCannotInsertDuplicateKeyUniqueConstraintError(DbUpdateException ex, SqlError error) {
    // cannot insert duplicate key row in object...
    var m = SqlCannotInsertDuplicateKeyUniqueConstraintRegex.Match(error.Message);
    if (!m.Success) {
      return null;
    }

    var result = new DbUpdateExceptionError {
      Scheme = m.Groups["scheme"].Value,
      Table = m.Groups["table"].Value,
      Index = m.Groups["index"].Value,
      Value = m.Groups["value"].Value,
    };

    var entries = ex.Entries.Where(e => ((IReadOnlyEntityType)e.Metadata).GetTableName().IsLike(result.Table));
    // With a single candidate no value comparison is made, so that entry is used even if its key
    // differs.
    if (entries.Count() > 1) {
      result.Entry = entries.FirstOrDefault(e => e.HasMatchingKeyValues(result.Value));
    }
    else {
      result.Entry = entries.FirstOrDefault();
    }

    return result;
  }

  /// <summary>Returns a value indicating whether entity entry has matching index values.</summary>
  /// <param name="entry">The entry.</param>
  /// <param name="index">The index.</param>
  /// <param name="values">The string representation of values.</param>
  /// <returns><c>true</c> if it matching index values; otherwise, <c>false</c>.</returns>
  public static bool HasMatchingIndexValues(this EntityEntry entry, IIndex index, string values) => FormatAsDbValues(entry.GetUniqueKeyValues(index)).IsLike(values);

  /// <summary>Formats as db values.</summary>
  /// <param name="values">The values.</param>
  /// <returns>A string.</returns>
  public static string FormatAsDbValues(object[] values) => string.Join(", ", values.Select(v => FormatAsDbValue(v)));

  /// <summary>Formats as db values.</summary>
  /// <param name="value">The value.</param>
  /// <returns>A string.</returns>
  public static string FormatAsDbValue(object value) => value switch { bool b => b ? "1" : "0", _ => value?.ToString() ?? "<NULL>", };
}
