/*
 * Declares a service that hands out DateTimeOffset timestamps one call at a time.
 */
namespace Platform.Services.Abstract;
using System;

public interface ITimestampService
{
    DateTimeOffset GetNextTimestamp();
}
