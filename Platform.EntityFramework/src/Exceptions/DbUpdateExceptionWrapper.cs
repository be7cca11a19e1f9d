/*
 * Base for the typed save exceptions. It copies the source's message and inner exception and
 * forwards Entries and StackTrace to the wrapped source, so the reported stack trace is that of
 * the original failed save.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Platform.EntityFramework.Exceptions;

public abstract class DbUpdateExceptionWrapper : DbUpdateException
{
    /// <summary>
    /// Null when the parameterless constructor is used; Entries and StackTrace then return null
    /// through the null-conditional access.
    /// </summary>
    protected DbUpdateException SourceException;

	/// <summary>
	/// Visible only inside this assembly. A subclass that uses it has no source, so it must supply
	/// Entries itself, as the reference-constraint type does.
	/// </summary>
	internal DbUpdateExceptionWrapper() : base("") { }

	protected const int SqlReferenceConstraint = 547;
    protected const int SqlCannotInsertNull = 515;
    protected const int SqlCannotInsertDuplicateKeyUniqueIndex = 2601;
    protected const int SqlCannotInsertDuplicateKeyUniqueConstraint = 2627;
    protected const int SqlArithmeticOverflow = 8115;
    protected const int SqlStringOrBinaryDataWouldBeTruncated = 8152;
    protected const int SqlDeadlock = 1205;
    /// <summary>
    /// Renders values the way they appear in a database error message: null as &lt;NULL&gt;,
    /// booleans as 1 or 0, and anything else through ToString. For example, {5, true, null} joins
    /// to "5, 1, &lt;NULL&gt;".
    /// </summary>
    protected string FormatAsDbValues(object[] values) => string.Join(", ", values.Select(v => FormatAsDbValue(v)));
    protected string FormatAsDbValue(object value)
    {
        if (value == null)
        {
            return "<NULL>";
        }
        if (value is bool)
        {
            return ((bool)value) ? "1" : "0";
        }
        return value.ToString();
    }
    public DbUpdateExceptionWrapper(DbUpdateException source) : base(source.Message, source.InnerException) => SourceException = source;

    public override IReadOnlyList<EntityEntry> Entries => SourceException?.Entries;
    public override string StackTrace => SourceException?.StackTrace;
}
