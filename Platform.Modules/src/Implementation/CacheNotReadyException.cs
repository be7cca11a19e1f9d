/*
 * Exception that always carries the fixed message "Cache is not ready".
 */
using System;

namespace Platform.Modules.Implementation
{
    public class CacheNotReadyException : Exception
    {
        public CacheNotReadyException() : base("Cache is not ready")
        {
        }
    }
}
