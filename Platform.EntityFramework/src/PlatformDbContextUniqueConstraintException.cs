using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Platform.EntityFramework
{
	/// <summary>
	/// Also exposes the schema, table, index and value parsed from the SQL Server message; these
	/// stay null when the message does not match.
	/// </summary>
	public class PlatformDbContextUniqueConstraintException : Microsoft.EntityFrameworkCore.DbUpdateException
	{
		private Microsoft.EntityFrameworkCore.DbUpdateException SourceException;

		public PlatformDbContextUniqueConstraintException(Microsoft.EntityFrameworkCore.DbUpdateException source) : base(source.Message, source.InnerException)
		{
			this.SourceException = source;
			// Returns early when the innermost exception is not a SqlException, leaving the parsed
			// properties null.
			if (source.GetBaseException() is Microsoft.Data.SqlClient.SqlException sqlException == false)
				return;

			var match = regex.Match(sqlException.Message);
			if (match.Success == false)
				return;

			Scheme = match.Groups["scheme"].Value;
			Table = match.Groups["table"].Value;
			Index = match.Groups["index"].Value;
			Value = match.Groups["value"].Value;
		}

		public string? Scheme { get; private set; }

		public string? Table { get; private set; }

		public string? Index { get; private set; }

		public string? Value { get; private set; }

		/// <summary>
		/// Provides the most likely entries where there is violation. This is done by inspecting the regex based error message for the table that the index is for.
		/// </summary>
		public override IReadOnlyList<EntityEntry> Entries => SourceException.Entries.Where((e) => e.Metadata.GetTableName()?.IsLike(Table) == true).ToList();

		/// <summary>
		/// Gets the entry for the index name that it is parsed from the inner exception.
		/// </summary>
		/// <returns>The most likely entry that is the actual cause</returns>
		public EntityEntry? GetEntry()
		{
			var entries = Entries;

			// With one entry, or no parsed value, the first entry is taken as the cause without
			// comparing keys.
			if (entries.Count() > 1 && string.IsNullOrEmpty(Value) == false)
				return entries.FirstOrDefault((e) =>
					// Only by checking the pk values does it seem possible to determine targetted entry
					// It is possible to detect it through the query parameters of the inner exception which is currently parsed, such as StatementText
					HasMatchingKeyValues(e, Value)
				);

			return Entries.FirstOrDefault();
		}

		private bool HasMatchingKeyValues(EntityEntry entry, string values)
		{
			var keys = entry.Metadata.FindPrimaryKey();
			if (keys == null)
				return false;

			var entryValues = entry.GetPropertyValues(keys.Properties);
			// Joins the key values with ", " to match the value list in the server message; for a
			// key (7, 3) this gives "7, 3".
			var matchAs = string.Join(", ", entryValues);

			return matchAs.IsLike(values);
		}

		private static Regex regex = new Regex("(.*)('(?<scheme>.+)[.](?<table>.+)')(.*)('(?<index>.+)')(.*)([(](?<value>.+)[)])");
	}
}
