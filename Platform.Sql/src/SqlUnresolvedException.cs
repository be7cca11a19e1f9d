/*
 * Thrown by DatabaseExceptionResolver when a failure is not retried or the retries run out; the
 * last failure becomes InnerException.
 */
using System;

namespace Platform.Sql;

public class SqlUnresolvedException : Exception
{
    public SqlUnresolvedException()
    {
    }

    public SqlUnresolvedException(string message) : base(message)
    {
    }

    public SqlUnresolvedException(string message, Exception sourceException) : base(message, sourceException)
    {
    }

    public SqlUnresolvedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
}
