/*
 * Declares a service reporting elapsed time as a TimeSpan.
 */
namespace Platform.Services.Abstract;
using System;

public interface IStopwatchService
{
    TimeSpan Elapsed { get; }
}
