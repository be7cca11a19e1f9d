/*
 * Exception whose fixed message says that only one application instance is allowed.
 */
using System;

namespace Platform.Modules.Implementation
{
    public class SingleInstanceException : Exception
    {
        public SingleInstanceException()
        : base("Only a single instance is allowed for this application")
        {
        }
    }
}
