using Platform.MessageBus.Enums;

namespace Platform.MessageBus.Models
{
    /// <summary>
    /// Routing data of a message: sender, receivers (host name patterns), topic, subject, type,
    /// request id and date; a failed request's response carries the error fields.
    /// </summary>
    public class MessageHeader
    {
        public string? From { get; set; }
        public string[]? To { get; set; }
        public string? Topic { get; set; }
        public string? Subject { get; set; }
        public MessageType Type { get; set; }
        public string? RequestId { get; set; }
        public DateTimeOffset Date { get; set; }
        public string? ErrorType { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ErrorCode { get; set; }

        /// <summary>
        /// A copy of this header addressed to the given receivers.
        /// </summary>
        public MessageHeader Redirect(string[]? to)
        {
            var header = (MessageHeader)MemberwiseClone();
            header.To = to;
            return header;
        }

        /// <summary>
        /// True when the header names no receiver or one of its receiver patterns matches the host.
        /// </summary>
        public bool IsFor(string hostFullName) => To == null || To.Length == 0 || To.Any(t => hostFullName.IsPatternMatch(t));

        public bool IsResponse(string? requestId) => Type == MessageType.Response && RequestId == requestId;

        public bool Is(string topic, string subject, MessageType type) => Type == type && Topic == topic && Subject == subject;

        public override string ToString() => $"{Type} {Topic}.{Subject} from {From} to {(To == null ? "*" : string.Join(", ", To))}";
    }
}
