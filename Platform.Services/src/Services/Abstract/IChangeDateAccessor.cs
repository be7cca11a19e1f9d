/*
 * Declares reading and writing a nullable change timestamp on a value.
 */
namespace Platform.Services.Abstract;
using System;

public interface IChangeDateAccessor<TValue>
{
    DateTimeOffset? GetLastChangeDate(TValue source);

    void SetLastChangeDate(TValue target, DateTimeOffset? now = default);
}
