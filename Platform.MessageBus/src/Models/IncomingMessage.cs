namespace Platform.MessageBus.Models
{
    /// <summary>
    /// A message as it arrived on a transport: its header and its content, either the JSON text
    /// read from the wire or (virtual transports) the object itself.
    /// </summary>
    public class IncomingMessage
    {
        private readonly string? Json;
        private readonly object? Content;
        private readonly bool HasObject;

        public IncomingMessage(IMessageBusTransport transport, DateTimeOffset date, MessageHeader header, string? content)
        {
            Transport = transport;
            Date = date;
            MessageHeader = header;
            Json = content;
        }

        public IncomingMessage(IMessageBusTransport transport, DateTimeOffset date, MessageHeader header, object? content)
        {
            Transport = transport;
            Date = date;
            MessageHeader = header;
            Content = content;
            HasObject = true;
        }

        public IMessageBusTransport Transport { get; }

        /// <summary>
        /// When the message arrived.
        /// </summary>
        public DateTimeOffset Date { get; }

        public MessageHeader MessageHeader { get; }

        /// <summary>
        /// The content as JSON text (an object content is encoded with the transport's converter).
        /// </summary>
        public string? GetContent() => HasObject ? Transport.Converter.EncodeContent(Content) : Json;

        /// <summary>
        /// The content as T (JSON text is decoded with the transport's converter).
        /// </summary>
        public T? GetContent<T>()
        {
            if (HasObject)
            {
                return Content is T value ? value : Transport.Converter.DecodeContent<T>(Transport.Converter.EncodeContent(Content));
            }
            return Transport.Converter.DecodeContent<T>(Json);
        }

        public bool Is(string topic, string subject) => MessageHeader.Topic == topic && MessageHeader.Subject == subject;
    }
}
