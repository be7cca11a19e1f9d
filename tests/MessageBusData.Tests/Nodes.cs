/*
 * Declares the Note entity and the Shop EF Core context, plus the types the tests build on them: a
 * data server and a data client for Note, and a Shop slave with its handlers on the serving side
 * and a Shop master with its handlers on the using side. Each of the slave, the master and their
 * handlers names the same context "Shop" and topic "ShopData". Topics.Of builds the TopicInfo list
 * that a test passes to SetLocalTopics.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Data;
using Platform.MessageBus.Models;
using Platform.MessageBus.Rest.Slave;

namespace MessageBusData.Tests;

/// <summary>
/// Id is the key by EF Core convention; Text starts empty rather than null.
/// </summary>
public class Note
{
    public int Id { get; set; }
    public string Text { get; set; } = "";
    public DateTime Due { get; set; }
}

public class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
    /// <summary>
    /// Notes is fetched through Set&lt;Note&gt;() on each read, so the context needs no settable
    /// DbSet property.
    /// </summary>
    public DbSet<Note> Notes => Set<Note>();
}

/// <summary>
/// The data server for Note, as a program declares one.
/// </summary>
public class NoteDataServer(Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, IMessageBus messageBus, IServiceScopeFactory scopeFactory)
    : MessageBusDataServer<ShopContext, Note>(loggerFactory, messageBus, scopeFactory)
{
}

/// <summary>
/// The data client for Note, as the code generator writes one.
/// </summary>
public class NoteDataClient(IMessageBus messageBus) : MessageBusDataClient<Note>(messageBus)
{
}

/// <summary>
/// The context's subject handlers on the serving side: the context subjects and the Note set.
/// </summary>
public class ShopHandlers : MessageBusContextHandler<ShopContext>
{
    public ShopHandlers(IMessageBus messageBus) : base(messageBus)
    {
        // Registers Note as an entity set of the Shop context on these handlers.
        AddEntitySet<Note>();
    }

    /// <summary>
    /// The REST tests pass "ShopData" and "Shop" by hand, matching these names.
    /// </summary>
    public override string ContextName => "Shop";
    public override string TopicName => "ShopData";
}

public class ShopSlave : MessageBusContextSlave<ShopHandlers>
{
    public ShopSlave(IMessageBus messageBus) : base(messageBus) { }
    /// <summary>
    /// The private copy constructor backs Clone, so a clone is again a ShopSlave built from this
    /// instance.
    /// </summary>
    private ShopSlave(ShopSlave source) : base(source) { }
    public override string ContextName => "Shop";
    public override string TopicName => "ShopData";
    public override IMessageBusTopicSlave Clone() => new ShopSlave(this);
}

public class ShopMasterHandlers(IMessageBus messageBus) : Platform.MessageBus.Rest.MessageBusRestMasterHandler(messageBus)
{
    public override string ContextName => "Shop";
    public override string TopicName => "ShopData";
}

public class ShopMaster : Platform.MessageBus.Rest.MessageBusRestMaster<ShopMasterHandlers>
{
    public ShopMaster(IMessageBus messageBus) : base(messageBus) { }
    /// <summary>
    /// Backs Clone, which returns a new ShopMaster built from this one.
    /// </summary>
    private ShopMaster(ShopMaster source) : base(source) { }
    public override string ContextName => "Shop";
    public override string TopicName => "ShopData";
    public override IMessageBusTopicMaster Clone() => new ShopMaster(this);
}

public static class Topics
{
    /// <summary>
    /// Names map one to one, in order, each with version "1".
    /// </summary>
    public static TopicInfo[] Of(params string[] names) => names.Select(n => new TopicInfo { Name = n, Version = "1" }).ToArray();
}
