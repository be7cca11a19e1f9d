using System.Buffers.Binary;
using System.Collections;
using System.Reflection;
using Microsoft.Data.SqlClient;

namespace Platform.Extensions
{
    /// <summary>
    /// Helpers the EF extensions call on plain objects, types, byte arrays and exceptions.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>Reads a public or non-public instance property by name; null when there is none.</summary>
        public static object? GetPropertyValue(this object source, string propertyName) =>
            source.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(source);

        /// <summary>Writes an instance property by name; throws when there is none.</summary>
        public static void SetPropertyValue(this object source, string propertyName, object? value) =>
            (source.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
             ?? throw new MissingMemberException(source.GetType().FullName, propertyName)).SetValue(source, value);

        public static bool IsNumeric(this Type type) => Type.GetTypeCode(type) switch
        {
            TypeCode.Byte or TypeCode.SByte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32 or TypeCode.UInt32
                or TypeCode.Int64 or TypeCode.UInt64 or TypeCode.Single or TypeCode.Double or TypeCode.Decimal => true,
            _ => false,
        };

        /// <summary>Same length and pairwise equal by object.Equals.</summary>
        public static bool ItemsEqual(this IEnumerable? first, IEnumerable? second)
        {
            if (first is null || second is null) return first is null && second is null;
            return first.Cast<object?>().SequenceEqual(second.Cast<object?>());
        }

        /// <summary>A row version (big-endian bytes, as SQL Server stores it) as a number; null is 0.</summary>
        public static ulong AsVersion(this byte[]? rowVersion)
        {
            if (rowVersion is null || rowVersion.Length == 0) return 0;
            Span<byte> buffer = stackalloc byte[8];
            var bytes = rowVersion.Length > 8 ? rowVersion.AsSpan(rowVersion.Length - 8) : rowVersion;
            bytes.CopyTo(buffer[(8 - bytes.Length)..]);
            return BinaryPrimitives.ReadUInt64BigEndian(buffer);
        }

        /// <summary>The SQL Server errors of the exception, one a line, with their numbers.</summary>
        public static string GetExceptions(this SqlException exception) =>
            string.Join(Environment.NewLine, exception.Errors.Cast<SqlError>().Select(e => $"{e.Number}: {e.Message}"));

        /// <summary>The messages of the exception and of its inner exceptions, one a line.</summary>
        public static string GetMessages(this Exception exception)
        {
            var messages = new List<string>();
            for (Exception? e = exception; e is not null; e = e.InnerException) messages.Add(e.Message);
            return string.Join(Environment.NewLine, messages);
        }
    }
}

namespace Platform
{
    using System.Reactive.Subjects;
    using Microsoft.Extensions.DependencyInjection;
    using Platform.Services;

    public static class EntityFrameworkPlatformExtensions
    {
#pragma warning disable CS0618
        /// <summary>
        /// Hands the argument to the subscribers, then waits for the task a subscriber put into it.
        /// </summary>
        public static async Task OnNextAsync<T>(this Subject<T> subject, T value, CancellationToken cancellationToken)
            where T : IObservableAsyncArgument
        {
            value.CancellationToken = cancellationToken;
            value.Task = Task.CompletedTask;
            subject.OnNext(value);
            await value.Task;
        }
#pragma warning restore CS0618

        /// <summary>
        /// Creates a new instance that the caller owns and disposes; the provider does not track it.
        /// </summary>
        public static T GetTransientDisposableService<T>(this IServiceProvider serviceProvider) where T : notnull =>
            ActivatorUtilities.CreateInstance<T>(serviceProvider);
    }
}
