namespace Platform.Http.Subject
{
    /// <summary>
    /// A single error entry: a code, the target it concerns and a readable message. Every field may
    /// be null.
    /// </summary>
    public class SubjectResultErrorDetails
    {
        public SubjectResultErrorDetails() { }
        public SubjectResultErrorDetails(string message)
        {
            ErrorMessage = message;
        }
        public SubjectResultErrorDetails(string code, string message)
        {
            ErrorCode = code;
            ErrorMessage = message;
        }
        /// <summary>
        /// Numeric codes are stored in their string form, so 404 and "404" compare equal
        /// afterwards.
        /// </summary>
        public SubjectResultErrorDetails(int code, string message)
        {
            ErrorCode = code.ToString();
            ErrorMessage = message;
        }
        public SubjectResultErrorDetails(string code, string target, string message)
        {
            ErrorCode = code;
            Target = target;
            ErrorMessage = message;
        }
        public SubjectResultErrorDetails(int code, string target, string message)
        {
            ErrorCode = code.ToString();
            Target = target;
            ErrorMessage = message;
        }

        /// <summary>
        /// Gets or sets the error code. This is specific to the virtual system.
        /// </summary>
        public string ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets the target.
        /// </summary>
        public string Target { get; set; }

        /// <summary>
        /// Gets or sets the error message. This is some human readable description of the problem.
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
