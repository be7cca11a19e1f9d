/*
 * Exception type with the usual four constructors: none, a message, a message with an inner
 * exception, and one that rebuilds the exception from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace Platform.Tasks
{
    public class AsyncLockCountExceededException : Exception
    {
        public AsyncLockCountExceededException() { }
        public AsyncLockCountExceededException(string message) : base(message) { }
        public AsyncLockCountExceededException(string message, Exception innerException) : base(message, innerException) { }
        public AsyncLockCountExceededException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
