/*
 * Extends SubjectResultException with the HTTP status code of the failed call, kept alongside its
 * SubjectResult.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

namespace Platform.Http.Subject
{
    public class SubjectResultHttpException : SubjectResultException
    {
        public SubjectResultHttpException()
        { }
        public SubjectResultHttpException(HttpStatusCode statusCode, SubjectResult result)
            : base(result)
        {
            Result = result;
            HttpStatusCode = statusCode;
        }
        public SubjectResultHttpException(string message)
            : base(message)
        {
        }
        public SubjectResultHttpException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        public SubjectResultHttpException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }

        /// <summary>
        /// Left at the enum default of 0 by every constructor except the one that takes a status
        /// code.
        /// </summary>
        public HttpStatusCode HttpStatusCode { get; set; }
    }
}
