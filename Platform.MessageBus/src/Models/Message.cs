namespace Platform.MessageBus.Models
{
    /// <summary>
    /// An outgoing message without content.
    /// </summary>
    public class Message : IMessage
    {
        public MessageHeader Header { get; set; } = new MessageHeader();

        public virtual void SetContent(object? data) { }

        public virtual object? GetContent() => null;

        /// <summary>
        /// A copy addressed to the given receivers.
        /// </summary>
        public Message Redirect(string[]? to) => new Message { Header = Header.Redirect(to) };
    }

    /// <summary>
    /// An outgoing message with content of type T.
    /// </summary>
    public class Message<T> : Message
    {
        public T? Content { get; set; }

        public override void SetContent(object? data) => Content = (T?)data;

        public override object? GetContent() => Content;

        public new Message<T> Redirect(string[]? to) => new Message<T> { Header = Header.Redirect(to), Content = Content };
    }
}
