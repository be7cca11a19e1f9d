/*
 * Defines the Echo topic's test handlers and types for both ends of a bus link. On the serving
 * side, EchoSlaveHandlers maps the requests Upper, Fail and Subscribe and the command Note. Upper
 * and Subscribe each create an UpperHandler in the message's scope, and that handler replies
 * through the bus the message came in on. On the using side, EchoMasterHandlers records Changed
 * events and pushes Item events into a subject. EchoMaster and EchoSlave bind these handler sets
 * to the topic and clone through a private copy constructor.
 */
using System.Reactive.Linq;
using Platform.MessageBus;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;

namespace MessageBus.Tests;

/// <summary>
/// The "Echo" topic's subject handlers on the serving (slave) side, registered as generated topic
/// handlers do.
/// </summary>
public class EchoSlaveHandlers : MessageBusTopicHandler
{
    /// <summary>
    /// Filled by the Note command handler while holding a lock on the list itself.
    /// </summary>
    public List<string> Notes { get; } = new();

    public EchoSlaveHandlers(IMessageBus messageBus) : base(messageBus)
    {
        AddSubjectHandler(MessageType.Request, "Upper", (scope, message, token) => CreateSubjectHandler<UpperHandler>(scope, message).RunAsync(token));
        // The exception text is "no " followed by the string content; for example, content "x"
        // gives "no x".
        AddSubjectHandler(MessageType.Request, "Fail", (scope, message, token) => throw new InvalidOperationException("no " + message.GetContent<string>()));
        AddSubjectHandler(MessageType.Request, "Subscribe", (scope, message, token) => CreateSubjectHandler<UpperHandler>(scope, message).SubscribeAsync(token));
        AddSubjectHandler(MessageType.Command, "Note", (scope, message, token) =>
        {
            lock (Notes) Notes.Add(message.GetContent<string>()!);
            return Task.CompletedTask;
        });
    }

    public override string TopicName => "Echo";
}

/// <summary>
/// One per message, in the message's scope.
/// </summary>
public class UpperHandler : MessageBusSubjectHandler
{
    /// <summary>
    /// A static set of the hash codes of the UpperHandler instances that answered Upper. It is
    /// shared by every test in the process and guarded by a lock on itself, and the number of
    /// distinct entries shows how many instances were used.
    /// </summary>
    public static readonly HashSet<int> Scopes = new();

    /// <summary>
    /// The bus is taken from the transport the message arrived on, so replies go back the same way;
    /// Message must already be set when this is read.
    /// </summary>
    private IMessageBus Bus => Message!.Transport.MessageBus;

    public Task RunAsync(CancellationToken token)
    {
        lock (Scopes) Scopes.Add(GetHashCode());
        // The reply is the content upper-cased with invariant rules; for example, "abc" becomes
        // "ABC".
        return Bus.SendResponseAsync(Message!, Message!.GetContent<string>()!.ToUpperInvariant(), token);
    }

    public Task SubscribeAsync(CancellationToken token)
    {
        var request = Message!.GetContent<MessageBusSubscriptionRequest>()!;
        // The Subscribe flag chooses between adding and removing the subscription under its key;
        // either way the reply is the initial Item with Text "initial" and Tag "a".
        if (request.Subscribe) AddSubscription(Message.MessageHeader, request.SubscriptionKey);
        else RemoveSubscription(Message.MessageHeader, request.SubscriptionKey);
        return Bus.SendResponseAsync(Message, new Item { Text = "initial", Tag = "a" }, token);
    }
}

/// <summary>
/// The "Echo" topic's subjects on the using (master) side: events arrive here.
/// </summary>
public class EchoMasterHandlers : MessageBusTopicHandler
{
    /// <summary>
    /// A Reactive Subject passes each Item event to whoever is subscribed at that moment; items
    /// pushed before a subscription are not replayed to it.
    /// </summary>
    public System.Reactive.Subjects.Subject<Item> Items { get; } = new();
    public List<string> Events { get; } = new();

    public EchoMasterHandlers(IMessageBus messageBus) : base(messageBus)
    {
        AddSubjectHandler(MessageType.Event, "Changed", (scope, message, token) =>
        {
            lock (Events) Events.Add(message.GetContent<string>()!);
            return Task.CompletedTask;
        });
        AddSubjectHandler(MessageType.Event, "Item", (scope, message, token) =>
        {
            Items.OnNext(message.GetContent<Item>()!);
            return Task.CompletedTask;
        });
    }

    public override string TopicName => "Echo";
}

public class EchoMaster : MessageBusTopicMaster<EchoMasterHandlers>
{
    public EchoMaster(IMessageBus messageBus) : base(messageBus) { }
    private EchoMaster(EchoMaster source) : base(source) { }
    public override string TopicName => "Echo";
    /// <summary>
    /// Each clone is a new instance built from this one through the private constructor.
    /// </summary>
    public override IMessageBusTopicMaster Clone() => new EchoMaster(this);
    public EchoMasterHandlers Handlers => MessageHandlers;
}

public class EchoSlave : MessageBusTopicSlave<EchoSlaveHandlers>
{
    public EchoSlave(IMessageBus messageBus) : base(messageBus) { }
    private EchoSlave(EchoSlave source) : base(source) { }
    public override string TopicName => "Echo";
    public override IMessageBusTopicSlave Clone() => new EchoSlave(this);
    public EchoSlaveHandlers Handlers => MessageHandlers;
}

public class Item : IObjectWithTag
{
    public string Text { get; set; } = "";
    public string Tag { get; set; } = "";
}

public class ItemSubscription : MessageBusSubscriptionEnumerable<Item, ItemSubscription>
{
    /// <summary>
    /// "Subscribe" is the subject the request is sent to, matching the Subscribe request handler on
    /// the serving side.
    /// </summary>
    public ItemSubscription(IMessageBusTopicMaster master, MessageBusSubscriptionRequest request, IObservable<Item> items) : base(master, "Subscribe", request, items) { }
}

public static class Topics
{
    /// <summary>
    /// A single topic, "Echo" version "1", which the tests pass to SetLocalTopics as the served or
    /// the used list.
    /// </summary>
    public static readonly TopicInfo[] Echo = { new TopicInfo { Name = "Echo", Version = "1" } };
}
