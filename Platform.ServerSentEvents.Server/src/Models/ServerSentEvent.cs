/*
 * Event record of data, a name and an optional context, with a per-instance string-keyed cache of
 * serialized byte buffers.
 */
using System.Collections.Generic;
using Platform.Memory;

namespace Platform.ServerSentEvents.Models
{
internal record ServerSentEvent(object Data, string Name, object Context = null)
{
    private readonly Dictionary<string, MemoryBuffer<byte>> _cache = new();

    public Dictionary<string, MemoryBuffer<byte>> SerializerCache => _cache;
}
}
