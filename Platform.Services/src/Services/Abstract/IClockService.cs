/*
 * Declares a service exposing the current time as a DateTimeOffset.
 */
namespace Platform.Services.Abstract;
using System;

public interface IClockService
{
    DateTimeOffset Now { get; }
}
