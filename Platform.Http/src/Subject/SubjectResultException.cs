/*
 * An exception that carries a SubjectResult and is raised by SubjectResult.ThrowOnError. The other
 * constructors follow the usual exception pattern, including the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace Platform.Http.Subject
{
    public class SubjectResultException : Exception
    {
        public SubjectResultException() { }
        /// <summary>
        /// The message falls back to "Succeeded" or "Failed" when the result has no error message.
        /// </summary>
        public SubjectResultException(SubjectResult result)
            : base(result.ErrorMessage ?? (result.IsSucceeded ? "Succeeded" : "Failed"))
        {
            Result = result;
        }
        public SubjectResultException(string message)
            : base(message)
        {
        }
        public SubjectResultException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        public SubjectResultException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }

        public SubjectResult Result { get; set; }
    }
}
