using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Hosting;
using Platform.MessageBus;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Data;
using Platform.MessageBus.Rest.Slave;

namespace BackEnd.Data;

/// <summary>
/// The program's context on the bus (Platform.MessageBus.Rest.Slave): the subjects BackEnd.Get, .SaveChanges, .Changed and the
/// Notes set's BackEnd.Note.*, on the topic BackEndData.
/// </summary>
public class BackEndBusHandlers : MessageBusContextHandler<BackEndContext>
{
    public BackEndBusHandlers(IMessageBus messageBus) : base(messageBus)
    {
        AddEntitySet<Note>();
    }

    public override string ContextName => "BackEnd";
    public override string TopicName => "BackEndData";
}

/// <summary>
/// The slave side of the context's topic; built by <see cref="MessageBusNode"/>, it adds the handlers.
/// </summary>
public class BackEndBusSlave : MessageBusContextSlave<BackEndBusHandlers>
{
    public BackEndBusSlave(IMessageBus messageBus) : base(messageBus) { }
    private BackEndBusSlave(BackEndBusSlave source) : base(source) { }
    public override string ContextName => "BackEnd";
    public override string TopicName => "BackEndData";
    public override IMessageBusTopicSlave Clone() => new BackEndBusSlave(this);
}

/// <summary>
/// The data server for notes (Platform.MessageBus.Data), on the topic MessageBusDataService_Note; the program starts it
/// with its background tasks.
/// </summary>
[Singleton(typeof(IBackgroundTask))]
public class NoteDataServer(ILoggerFactory loggerFactory, IMessageBus messageBus, IServiceScopeFactory scopeFactory)
    : MessageBusDataServer<BackEndContext, Note>(loggerFactory, messageBus, scopeFactory), IBackgroundTask
{
}

/// <summary>
/// Pushes BackEnd.Changed to the hosts subscribed on BackEndData when the context accepts changes (Platform.MessageBus.Rest.Slave).
/// </summary>
public class BackEndBusChangedHandler(ILoggerFactory loggerFactory, IMessageBus messageBus)
    : MessageBusRestDbContextUpdateDataChangedHandler<BackEndContext>(loggerFactory, messageBus)
{
    public override string? TopicName => "BackEndData";
    public override string ContextName => "BackEnd";
}
