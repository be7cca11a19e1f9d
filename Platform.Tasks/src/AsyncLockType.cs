/*
 * Flag values for lock kinds that can be combined bitwise, with None as zero.
 */
using System;

namespace Platform.Tasks
{
    [Flags]
    public enum AsyncLockType
    {
        None = 0,
        Read = 1,
        Write = 2
    }
}
