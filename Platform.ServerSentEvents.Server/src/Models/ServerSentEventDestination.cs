/*
 * Serialized event payload with an id and a name, paired with its target connection.
 */
using Platform.Memory;

namespace Platform.ServerSentEvents.Models;

internal record ServerSentEventDestination(ServerSentEventConnection Connection, string Id, string Name, MemoryBuffer<byte> Data);
