/*
 * Wraps a DbUpdateException for a duplicate key on a unique index and pulls the schema, table,
 * index name and duplicate value out of the provider's message text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Data.SqlClient;

namespace Platform.EntityFramework.ExceptionProcessing
{
    public class DbUpdateUniqueIndexException : DbUpdateException
    {
        private DbUpdateException SourceException;

        /// <summary>
        /// Expects a quoted schema.table name, then a later quoted index name, then a parenthesised
        /// value; each part is captured into a named group.
        /// </summary>
        private static Regex regex = new Regex(@"(.*)('(?<scheme>.+)[.](?<table>.+)')(.*)('(?<index>.+)')(.*)([(](?<value>.+)[)])");

        public DbUpdateUniqueIndexException(DbUpdateException source) : base(source.Message, source.InnerException)
        {
            SourceException = source;
            // Reads only the inner exception's message, so the source exception must carry an
            // inner exception.
            ParseMessage(source.InnerException.Message);
        }

        private void ParseMessage(string message)
        {
            var match = regex.Match(message);

            // When the text does not match, all four properties stay null.
            if(match.Success)
            {
                Scheme = match.Groups["scheme"].Value;
                Table = match.Groups["table"].Value;
                Index = match.Groups["index"].Value;
                Value = match.Groups["value"].Value;
            }
        }

        public string Scheme { get; private set; }

        public string Table { get; private set; }

        public string Index { get; private set; }

        public string Value { get; private set; }

        /// <summary>
        /// Entries come from the wrapped exception rather than from this one.
        /// </summary>
        public override IReadOnlyList<EntityEntry> Entries
        {
            get => SourceException.Entries;
        }
    }
}
