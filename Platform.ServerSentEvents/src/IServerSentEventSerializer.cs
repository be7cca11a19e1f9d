using Platform.Memory;

namespace Platform.ServerSentEvents;

/// <summary>
/// Allows serialization of server side events.
/// </summary>
public interface IServerSentEventSerializer
{
    /// <summary>
    /// Serializes the given data.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="format"></param>
    /// <returns></returns>
    MemoryBuffer<byte> Serialize(object data, ServerSentEventSubscriptionFormat format);

    /// <summary>
    /// Deserializes the given data.
    /// </summary>
    /// <param name="source"></param>
    /// <param name="format"></param>
    /// <param name="type"></param>
    object Deserialize(ReadOnlySpan<char> source, Type type, ServerSentEventSubscriptionFormat format);

    /// <summary>
    /// Deserializes the given data.
    /// </summary>
    /// <param name="source"></param>
    /// <param name="format"></param>
    public TItem Deserialize<TItem>(ReadOnlySpan<char> source, ServerSentEventSubscriptionFormat format) => (TItem) Deserialize(source, typeof(TItem), format);
}
