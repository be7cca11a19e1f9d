using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Platform.EntityFramework
{
	public class PlatformDbContextUniqueIndexException : Microsoft.EntityFrameworkCore.DbUpdateException
	{
		private Microsoft.EntityFrameworkCore.DbUpdateException SourceException;

		public PlatformDbContextUniqueIndexException(Microsoft.EntityFrameworkCore.DbUpdateException source) : base(source.Message, source.InnerException)
		{
			this.SourceException = source;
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

		public IIndex? ConflictingIndex => GetConflictingIndex();

		/// <summary>
		/// Looks up the index only on the first entry's entity type, matching on the database name
		/// taken from the message.
		/// </summary>
		private IIndex? GetConflictingIndex()
		{
			var entry = Entries.FirstOrDefault();
			if (entry == null)
				return null;

			return entry.Metadata.GetIndexes().FirstOrDefault((i) => i.GetDatabaseName() == Index);
		}

		/// <summary>
		/// Gets the entry for the index name that it is parsed from the inner exception.
		/// </summary>
		/// <returns>The most likely entry that is the actual cause</returns>
		public EntityEntry? GetEntry()
		{
			// Returns null when the index cannot be resolved, even if entries exist.
			var index = GetConflictingIndex();
			if (index == null)
				return null;

			var entries = Entries;

			if (entries.Count() > 1 && string.IsNullOrEmpty(Value) == false)
				return entries.FirstOrDefault((e) =>
					HasMatchingIndexValues(e, index, Value)
				);
			else
                return Entries.FirstOrDefault();
        }

		private bool HasMatchingIndexValues(EntityEntry entry, IIndex index, string values)
		{
			var columns = entry.GetUniqueKeyValues(index);
			var columnValues = FormatAsDbValues(columns);

			return columnValues.IsLike(values);
		}

		private string FormatAsDbValues(object[] values) =>
			string.Join(", ", values.Select((v) => FormatAsDbValue(v)));

		/// <summary>
		/// Formats the way SQL Server prints values in the message: booleans as 1 or 0, and null as
		/// &lt;NULL&gt;.
		/// </summary>
		private string FormatAsDbValue(object? value) =>
			value is bool b
			? b ? "1" : "0"
			: value?.ToString() ?? "<NULL>";

		private static Regex regex = new Regex("(.*)('(?<scheme>.+)[.](?<table>.+)')(.*)('(?<index>.+)')(.*)([(](?<value>.+)[)])");
	}
}
