/*
 * Flag values choosing which exception text parts appear; powers of two, so they combine by OR.
 */
using System;

namespace Platform.Logging;

[Flags]
public enum ExceptionTextSelection
{
    Context = 1,
    Details = 2,
    Exception = 4
}
