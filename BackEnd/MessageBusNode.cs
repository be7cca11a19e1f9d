using BackEnd.Data;
using Platform.MessageBus;
using Platform.MessageBus.Models;

namespace BackEnd;

/// <summary>
/// The program's message bus node: it listens on MessageBus:Server:Addresses and runs one client
/// loop per MessageBus:Clients group. It serves the program's context (topic BackEndData).
/// </summary>
public class MessageBusNode : MessageBusHost
{
    public MessageBusNode()
    {
        Slave = new BackEndBusSlave(this);
    }

    public BackEndBusSlave Slave { get; }

    public override TopicInfo[] AvailableLocalSlaveTopics => [new TopicInfo { Name = "BackEndData", Version = "1" }];
}
