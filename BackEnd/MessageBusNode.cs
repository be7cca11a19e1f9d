using Platform.MessageBus;

namespace BackEnd;

/// <summary>
/// The program's message bus node: it listens on MessageBus:Server:Addresses and runs one client
/// loop per MessageBus:Clients group.
/// </summary>
public class MessageBusNode : MessageBusHost
{
}
