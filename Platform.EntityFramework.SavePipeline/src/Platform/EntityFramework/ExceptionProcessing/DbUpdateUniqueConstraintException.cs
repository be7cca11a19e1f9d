using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Data.SqlClient;

namespace Platform.EntityFramework.ExceptionProcessing
{
    public class DbUpdateUniqueConstraintException : DbUpdateException
    {
        /// <summary>
        /// Error numbers of the SQL Server messages this type relates to; none of them is read by
        /// this class.
        /// </summary>
        private const int SqlReferenceConstraint = 547;
        private const int SqlCannotInsertNull = 515;

        private const int SqlCannotInsertDuplicateKeyUniqueIndex = 2601;
        private const int SqlCannotInsertDuplicateKeyUniqueConstraint = 2627;

        private const int SqlArithmeticOverflow = 8115;
        private const int SqlStringOrBinaryDataWouldBeTruncated = 8152;

        private const int SqlDeadlock = 1205;

        private DbUpdateException SourceException;

        /// <summary>
        /// Captures the quoted constraint name, the next quoted schema.table name and the
        /// parenthesised duplicate value from the message text.
        /// </summary>
        private static Regex regex = new Regex(@"(.*)('(?<index>.+)')(.*)('(?<scheme>.+)[.](?<table>.+)')(.*)([(](?<value>.+)[)])");
        /// <summary>
        /// Parses the inner exception's message, so the properties stay null when that text lacks
        /// the quoted table, index and value.
        /// </summary>
        public DbUpdateUniqueConstraintException(DbUpdateException source) : base(source.Message, source.InnerException)
        {
            SourceException = source;
            ParseMessage(source.InnerException?.Message ?? source.Message);
        }

        private void ParseMessage(string message)
        {
            var match = regex.Match(message);

            // On no match every parsed property stays null rather than empty.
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
        /// Reports the entries of the wrapped exception, not a narrowed set.
        /// </summary>
        public override IReadOnlyList<EntityEntry> Entries
        {
            get => SourceException.Entries;
        }
    }
}
