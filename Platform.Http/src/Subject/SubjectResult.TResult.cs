using System.Net;
using System.Collections.Generic;

namespace Platform.Http.Subject
{
    /// <summary>
    /// Defines a subject result object for transmissions between services.  
    /// This object represents an abstraction of a Result from a method which returns some information.
    /// </summary>
    public class SubjectResult<TResult> : SubjectResult
    {
        public SubjectResult() : base() { }
        public SubjectResult(TResult result)
            : base(0)
        {
            Result = result;
        }
        public SubjectResult(int code, TResult result)
            : base(code)
        {
            Result = result;
        }
        public SubjectResult(HttpStatusCode code, TResult result)
            : base(code)
        {
            Result = result;
        }
        public SubjectResult(int code, string message)
            : base(code, message)
        {
        }
        public SubjectResult(string code, string message) 
            : base(code, message)
        {
        }
        public SubjectResult(int code, string target, string message)
            : base(code, target, message)
        {
        }
        public SubjectResult(string code, string target, string message)
            : base(code, target, message)
        {
        }
        public SubjectResult(int code, string message, IEnumerable<SubjectResultErrorDetails> details)
            : base(code, message, details)
        {
        }
        public SubjectResult(string code, string message, IEnumerable<SubjectResultErrorDetails> details)
            : base(code, message, details)
        {
        }
        public SubjectResult(int code, string target, string message, IEnumerable<SubjectResultErrorDetails> details)
            : base(code, target, message, details)
        {
        }
        public SubjectResult(string code, string target, string message, IEnumerable<SubjectResultErrorDetails> details)
            : base(code, target, message, details)
        {
        }

        public SubjectResult(IEnumerable<SubjectResultErrorDetails> details)
            : base(details)
        {
        }

        /// <summary>
        /// Returns the Result as the type defined by the method such as Boolean or Integer[] (for example).
        /// </summary>
        public new TResult Result
        {
            // A null base.Result yields the default value; reading the result when base.Result
            // holds another type throws.
            get { return base.Result == null ? default(TResult) : (TResult)base.Result; }
            set { base.Result = value; }
        }
    }
}
