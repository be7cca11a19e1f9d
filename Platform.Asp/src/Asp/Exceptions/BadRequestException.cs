/*
 * Parameterless exception that signals a bad request and carries no message.
 */
using System;

namespace Platform.Asp.Exceptions
{
    public class BadRequestException : Exception
    {
        public BadRequestException() : base()
        { }
    }
}
