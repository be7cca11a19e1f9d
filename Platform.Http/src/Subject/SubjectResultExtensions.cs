using System;
using System.Collections.Generic;

namespace Platform.Http.Subject
{
    public static class SubjectResultExtensions
    {
        /// <summary>
        /// Returns an <see cref="SubjectResultErrorDetails"/> object based on an .NET Exception.
        /// This is useful in situations where you want to store the results of an exception,
        /// or you need to pass the exception information over a wire protocol, but you don't 
        /// want the full exception sent over such as a web service
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="code"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static SubjectResultErrorDetails AsSubjectResultErrorDetails(this Exception ex, string code = null, string target = null)
        {
            return new SubjectResultErrorDetails(code, target, ex.Message);
        }

        /// <summary>
        /// Returns an SubjectResult object for an exception. "Succeeded"
        /// is set to false, the Result is not defined (the exception)
        /// and the ValidationResults contains the exception information
        /// AND all inner exceptions. This is useful in situations where 
        /// you want to store the results of an exception, or you need 
        /// to pass the exception information over a wire protocol, but
        /// you don't want the full exception sent over such as a web service
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="code"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static SubjectResult AsSubjectResult(this Exception ex, string code = null, string target = null)
        {
            var list = new List<SubjectResultErrorDetails>();
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                list.Add(inner.AsSubjectResultErrorDetails());
            }
            // The four-argument constructor leaves IsSucceeded false, so the result always counts
            // as a failure.
            return new SubjectResult(code, target, ex.Message, list);
        }
    }
}
