namespace Platform.Stun.Models
{
    /// <summary>
    /// Represents the 'ERROR-CODE' type, indicating an error caused by a request sent from the client.
    /// </summary>
    public record ErrorCode
    {
        private readonly int _code;
        private readonly string _text;

        /// <summary>
        /// Parameter names match the property names so the record reads like a positional record.
        /// </summary>
        public ErrorCode(int Code, string ReasonText)
        {
            _code = Code;
            _text = ReasonText;
        }

        /// <summary>
        /// The error code.
        /// </summary>
        public int Code
		{
            get => _code;
            init => _code = value;
        }

        /// <summary>
        /// The reason description.
        /// </summary>
        public string ReasonText
		{
            get => _text;
            init => _text = value;
        }

        /// <summary>
        /// Lets callers write var (code, text) = error, in the same order as the constructor.
        /// </summary>
        public void Deconstruct(out int Code, out string ReasonText)
        {
            Code = this.Code;
            ReasonText = this.ReasonText;
        }
    }
}
