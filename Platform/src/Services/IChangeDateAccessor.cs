/*
 * Reads and writes a last-change date on a value; the date argument on set is optional.
 */
namespace Platform.Services
{
    using System;

    public interface IChangeDateAccessor<TValue>
    {
        DateTimeOffset? GetLastChangeDate(TValue source);

        void SetLastChangeDate(TValue target, DateTimeOffset? now = null);
    }
}
