using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Platform.EntityFramework.Exceptions;

public class DbUpdateUniqueConstraintException : DbUpdateExceptionWrapper
{
	/// <summary>
	/// Pulls schema, table, index name and duplicate value from a message shaped like
	/// 'schema.table' ... 'index' ... (value).
	/// </summary>
	private static Regex regex = new Regex(@"(.*)('(?<scheme>.+)[.](?<table>.+)')(.*)('(?<index>.+)')(.*)([(](?<value>.+)[)])");

	/// <summary>
	/// Parses the outer exception's message, unlike the unique index type which parses the inner
	/// one.
	/// </summary>
	public DbUpdateUniqueConstraintException(DbUpdateException source) : base(source) => ParseMessage(source.Message);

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

		var r = Entries.Where(e => e.Metadata.GetTableName().IsLike(Table));
		// With several entries on one table the duplicate value picks the entry; with one, it is
		// taken as is.
		if (r.Count() > 1)
		{
			Entry = r.FirstOrDefault(e => HasMatchingKeyValues(e, Value));
		}
		else
		{
			Entry = r.FirstOrDefault();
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
