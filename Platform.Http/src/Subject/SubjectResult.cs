/*
 * Carries the outcome of an operation: a success flag, an untyped result and a list of error
 * details. Its own code, target and message come from SubjectResultErrorDetails. Constructors that
 * take only a numeric code work out success from it. ThrowOnError turns a failure into an
 * exception, and GetErrors flattens the top-level error and its details into one sequence.
 */
using System.Linq;
using System.Net;
using System.Collections.Generic;

namespace Platform.Http.Subject
{
    /// <summary>
    /// Defines a subject result object for transmissions between services.  
    /// This object represents an abstraction of a Result from a method which returns some information.
    /// </summary>
    public class SubjectResult : SubjectResultErrorDetails
    {
        public SubjectResult()
        {
            IsSucceeded = true;
        }
        /// <summary>
        /// Success means a 2xx code or 0: 204 gives 204/100 == 2 and succeeds, while 404 gives 4
        /// and fails. The code is stored as text either way.
        /// </summary>
        public SubjectResult(int code)
        {
            IsSucceeded = (code / 100 == 2 || code == 0);
            ErrorCode = code.ToString();
        }
        public SubjectResult(System.Net.HttpStatusCode code)
            : this((int)code)
        {
        }
        /// <summary>
        /// This constructor and the message-taking ones below leave IsSucceeded at its default of
        /// false, so they describe failures.
        /// </summary>
        public SubjectResult(string message)
            : base(message)
        {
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
            : base(code, message)
        {
            // The details are copied into a new array; null stays null.
            ErrorDetails = details?.ToArray();
        }
        public SubjectResult(string code, string message, IEnumerable<SubjectResultErrorDetails> details)
            : base(code, message)
        {
            ErrorDetails = details?.ToArray();
        }
        public SubjectResult(int code, string target, string message, IEnumerable<SubjectResultErrorDetails> details)
            : base(code, target, message)
        {
            ErrorDetails = details?.ToArray();
        }
        public SubjectResult(string code, string target, string message, IEnumerable<SubjectResultErrorDetails> details)
            : base(code, target, message)
        {
            ErrorDetails = details?.ToArray();
        }

        /// <summary>
        /// The first detail supplies the top-level code and message, but not its target; the rest
        /// go into ErrorDetails. A null sequence leaves all three null and the result failed.
        /// </summary>
        public SubjectResult(IEnumerable<SubjectResultErrorDetails> details)
        {
            IsSucceeded = false;
            ErrorDetails = details?.Skip(1).ToArray();
            var err = details?.FirstOrDefault();
            ErrorCode = err?.ErrorCode;
            ErrorMessage = err?.ErrorMessage;
        }

        /// <summary>
        /// Gets or sets whether the operation succeeded or not.
        /// </summary>
        public bool IsSucceeded { get; set; }
        /// <summary>
        /// Gets or sets the result of the operation.
        /// </summary>
        public object Result { get; set; }
        /// <summary>
        /// Gets or sets the error details, if any, for the operation.
        /// </summary>
        public SubjectResultErrorDetails[] ErrorDetails { get; set; }

        public void ThrowOnError()
        {
            if (!IsSucceeded)
            {
                throw new SubjectResultException(this);
            }
        }

        public IEnumerable<SubjectResultErrorDetails> GetErrors()
        {
            // The result itself counts as an error when it has a code or a message, so a success
            // built from code 200 also yields itself here.
            if (!string.IsNullOrEmpty(ErrorCode) || !string.IsNullOrEmpty(ErrorMessage))
            {
                yield return this;
            }
            if (ErrorDetails != null)
            {
                foreach (var err in ErrorDetails)
                {
                    yield return err;
                }
            }
        }
        public SubjectResult<T> AsSubjectResult<T>(T result = default(T))
        {
            // IsSucceeded is copied explicitly because the chosen constructor would leave it
            // false.
            return new SubjectResult<T>(this.ErrorCode, this.Target, this.ErrorMessage, ErrorDetails) { IsSucceeded = IsSucceeded, Result = result };
        }
    }
}
