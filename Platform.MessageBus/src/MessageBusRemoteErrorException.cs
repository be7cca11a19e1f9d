/*
 * Exception for a message whose header reports an error from the remote side; it keeps the remote
 * error type next to the message text.
 */
using System;
using System.Runtime.Serialization;

namespace Platform.MessageBus
{
    public class MessageBusRemoteErrorException : Exception
    {
        public MessageBusRemoteErrorException(string errortype) : base()
        {
            ErrorType = errortype;
        }

        public MessageBusRemoteErrorException(string errortype, string? message) : base(message)
        {
            ErrorType = errortype;
        }

        public MessageBusRemoteErrorException(string errortype, string? message, Exception innerException) : base(message, innerException)
        {
            ErrorType = errortype;
        }

        /// <summary>
        /// ErrorType is not read from the serialization info and keeps its default.
        /// </summary>
        public MessageBusRemoteErrorException(SerializationInfo info, StreamingContext context) : base(info, context)
        {

        }

        public string ErrorType { get; }
    }
}
