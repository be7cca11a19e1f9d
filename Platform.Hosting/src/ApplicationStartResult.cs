/*
 * Flags telling the host which startup steps to skip; SkipAll combines both bits.
 */
using System;

namespace Platform.Hosting
{
    [Flags]
    public enum ApplicationStartResult
    {
        SkipNone = 0,
        SkipHandlers = 1,
        SkipAppliction = 2,
        SkipAll = 3
    }
}
