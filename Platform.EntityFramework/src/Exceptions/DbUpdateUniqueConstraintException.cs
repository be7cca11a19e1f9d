using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Platform.EntityFramework.Exceptions;

public class DbUpdateUniqueConstraintException : DbUpdateExceptionWrapper
{
	/// <summary>
	/// Pulls constraint name, schema, table and duplicate value from a message shaped like
	/// 'constraint' ... 'schema.table' ... (value).
	/// </summary>
	private static Regex regex = new Regex(@"(.*)('(?<index>.+)')(.*)('(?<scheme>.+)[.](?<table>.+)')(.*)([(](?<value>.+)[)])");

	/// <summary>
	/// Parses the inner exception's message, falling back to the outer one when there is no inner
	/// exception.
	/// </summary>
	public DbUpdateUniqueConstraintException(DbUpdateException source) : base(source) => ParseMessage(source.InnerException?.Message ?? source.Message);

	private void ParseMessage(string message)
	{
		var match = regex.Match(message);
		if (!match.Success)
		{
			// An unmatched message leaves all parsed properties null.
			return;
		}
		Scheme = match.Groups["scheme"].Value;
		Table = match.Groups["table"].Value;
		Index = match.Groups["index"].Value;
		Value = match.Groups["value"].Value;

		var tableEntries = Entries.Where(e => e.Metadata.GetTableName().IsLike(Table));
		// With several entries on one table the duplicate value picks the entry; with one, it is
		// taken as is.
		if (tableEntries.Count() > 1)
		{
			Entry = tableEntries.FirstOrDefault(e => HasMatchingKeyValues(e, Value));
		}
		else
		{
			Entry = tableEntries.FirstOrDefault();
		}
	}
	public string Scheme { get; private set; }
	public string Table { get; private set; }
	public string Index { get; private set; }
	public string Value { get; private set; }
	public EntityEntry Entry { get; set; }

	public bool HasMatchingKeyValues(EntityEntry entry, string values)
	{
		if (string.IsNullOrEmpty(values))
		{
			return false;
		}
		var key = entry.Metadata.FindPrimaryKey();
		if (key == null)
		{
			return false;
		}
		var keyValues = entry.GetPropertyValues(key.Properties);
		// Key values are joined with ", " to compare against the parenthesised value text.
		return string.Join(", ", keyValues).IsLike(values);
	}
}
