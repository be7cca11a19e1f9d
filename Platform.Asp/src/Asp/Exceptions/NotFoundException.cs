/*
 * Parameterless exception that signals a missing resource and carries no message.
 */
using System;

namespace Platform.Asp.Exceptions
{
    public class NotFoundException : Exception
    {
        public NotFoundException() : base()
        { }
    }
}
