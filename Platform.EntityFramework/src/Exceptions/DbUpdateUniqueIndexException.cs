/*
 * Wraps a duplicate-key error and tries to pin down the offending index and tracked entry. It
 * parses the schema, table, index name and duplicate value out of the inner exception's message.
 * The constructor runs ParseMessage, which stops early and leaves the later properties null in
 * three cases: the message does not match, no entry's table matches, or no index on the first
 * matching entry has that database name.
 */
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using DbUpdateException = Microsoft.EntityFrameworkCore.DbUpdateException;

namespace Platform.EntityFramework.Exceptions;

public class DbUpdateUniqueIndexException : DbUpdateExceptionWrapper
{
    private static Regex regex = new Regex(@"(.*)('(?<scheme>.+)[.](?<table>.+)')(.*)('(?<index>.+)')(.*)([(](?<value>.+)[)])");

    /// <summary>
    /// Only the inner exception's message is parsed; the outer message is never consulted.
    /// </summary>
    public DbUpdateUniqueIndexException(DbUpdateException source) : base(source) => ParseMessage(source.InnerException.Message);

    private void ParseMessage(string message)
    {
        var match = regex.Match(message);
        if (!match.Success)
        {
            return;
        }
        Scheme = match.Groups["scheme"].Value;
        Table = match.Groups["table"].Value;
        Index = match.Groups["index"].Value;
        Value = match.Groups["value"].Value;

        // This query is deferred, so each Count and First call below enumerates Entries again.
        var tableEntries = Entries.Where(e => e.Metadata.GetTableName().IsLike(Table));
        if (tableEntries.Count() == 0)
        {
            return;
        }
        // The index is looked up only on the first matching entry's entity type, and database
        // names are compared exactly.
        ConflictingIndex = tableEntries.First().Metadata.GetIndexes().FirstOrDefault(i => i.GetDatabaseName() == Index);
        if (ConflictingIndex == null)
        {
            return;
        }
        // With several candidates, the entry whose index values format to the parsed text is
        // chosen, and Entry stays null if none match. With exactly one candidate, it is taken
        // without comparing values.
        if (tableEntries.Count() > 1)
        {
            Entry = tableEntries.FirstOrDefault(e => HasMatchingIndexValues(e, ConflictingIndex, Value));

        }
        else
        {
            Entry = tableEntries.FirstOrDefault();
        }
    }
    /// <summary>
    /// Compares an entry's values for the conflicting index against the parsed text; for example,
    /// values (7, true) format as "7, 1". Returns false for empty text or when no unique key values
    /// come back.
    /// </summary>
    private bool HasMatchingIndexValues(EntityEntry entry, IIndex index, string values)
    {
        if (string.IsNullOrEmpty(values))
        {
            return false;
        }
        var indexValues = entry.GetUniqueKeyValues(index);
        if (indexValues == null)
        {
            return false;
        }
        return FormatAsDbValues(indexValues).IsLike(values);
    }
    public string Scheme { get; private set; }
    public string Table { get; private set; }
    public string Index { get; private set; }
    public string Value { get; private set; }
    public EntityEntry Entry { get; set; }
    public IIndex ConflictingIndex { get; set; }
}
