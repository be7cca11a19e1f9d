/*
 * Runs the program once for a collection of tests that reach it from in-process bus nodes.
 * ProgramFixture starts the run, and the collection definition shares it with every class marked
 * ProgramCollection, the OData test included. The tests check that the program's HTTP port accepts
 * a bus peer over WebSocket. They check that the entity handler, the data client and the master
 * all see the same notes and change notifications. They also check that a data client hears the
 * tag of its own save and gets-or-creates by a filter. BackEndNoteDataClient,
 * BackEndMasterHandlers and BackEndMaster bind the generic bus types to the program's Note,
 * context name and topic name.
 */
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Platform.MessageBus;
using Platform.MessageBus.Data;
using Platform.MessageBus.Rest;
using Platform.MessageBus.Rest.Master.Queryable;
using BackEndNote = BackEnd.Data.Note;

namespace MessageBusData.Tests;

/// <summary>
/// One run of the program (BackEnd/) for the tests that reach it over the bus.
/// </summary>
public sealed class ProgramFixture : IDisposable
{
    /// <summary>
    /// Started once, when xUnit creates the fixture for the collection; disposing the fixture ends
    /// the run.
    /// </summary>
    public RunningProgram Program { get; } = RunningProgram.Start();

    public void Dispose() => Program.Dispose();
}

/// <summary>
/// This name ties the definition to the Collection attributes on the test classes. xUnit then
/// builds one ProgramFixture for them all and does not run them in parallel.
/// </summary>
[CollectionDefinition(nameof(ProgramCollection))]
public class ProgramCollection : ICollectionFixture<ProgramFixture>
{
}

[Collection(nameof(ProgramCollection))]
public class ProgramTests(ProgramFixture fixture)
{
    private readonly RunningProgram Program = fixture.Program;

    [Fact]
    public async Task Program_AcceptsABusPeerOverWebSocketOnItsHttpPort_AndAnswersPlainRequestsThere400()
    {
        using var http = new HttpClient();
        // Until the bus host listens on /bus, the request falls through to routing (404).
        var plain = await RunningProgram.GetAsync(http, Program.Url + "/bus");
        // Polls every 100 ms for up to 200 tries, about 20 seconds, and stops as soon as the
        // answer is anything but 404.
        for (var attempt = 0; plain.StatusCode == HttpStatusCode.NotFound && attempt < 200; attempt++)
        {
            await Task.Delay(100);
            plain = await http.GetAsync(Program.Url + "/bus");
        }
        // Once the bus host listens, a plain GET on the bus path without a WebSocket upgrade is
        // answered 400.
        Assert.Equal(HttpStatusCode.BadRequest, plain.StatusCode);

        // Replacing http: with ws: makes the peer dial the same HTTP port with a WebSocket.
        await using var peer = new Node("peer", ("MessageBus:Clients:main:Addresses:0:0", Program.Url.Replace("http:", "ws:") + "/bus"));
        // Both sides must agree: the program's output logs the accepted WebSocket connection, and
        // the peer holds exactly one transport.
        await Node.WaitUntilAsync(() => Program.Output.Contains("Accepted incoming connection WS") && peer.Bus.GetTransports().Length == 1, "the WebSocket bus connection");
    }

    [Fact]
    public async Task Program_ServesItsContextOverTheBus_ToTheMasterClientsAndTheDataClient()
    {
        await using var client = new Node("client", ("MessageBus:Clients:main:Addresses:0:0", $"tcp://127.0.0.1:{Program.BusPort}"));
        // The entity handler uses the REST topic BackEndData of context BackEnd, while the data
        // client uses the program's MessageBusDataService_Note topic. The test mixes the two on
        // the same notes.
        var notes = new Platform.MessageBus.Rest.Master.MessageBusRestMasterEntityHandler<BackEndNote>(client.Bus, "BackEndData", "BackEnd");
        var data = new BackEndNoteDataClient(client.Bus);
        // Adds BackEndData to this node's outgoing topics, for the handler and the master below.
        client.Bus.AddSupportedOutgoingTopic("BackEndData", "1");
        // Waits up to 60 seconds for the program's registration to list both topics before any
        // request is sent.
        await client.Bus.WaitForTransportAsync(t => t.IncomingRegistrations.Any(r => r.HasSlaveTopic("BackEndData") && r.HasSlaveTopic("MessageBusDataService_Note")), TimeSpan.FromSeconds(60), CancellationToken.None);

        // Creates through the handler and reads back through the data client, so a note written
        // over one topic must be visible over the other. Assert.Single checks that one create
        // returned exactly one entity.
        var created = Assert.Single(await notes.SaveChangesAsync(new MessageBusEntityUpdateCollection<BackEndNote> { Create = [new BackEndNote { Text = "bus" }] }, default));
        var read = await data.GetOneAsync(new BackEndNote { Id = created.Id }, default);
        Assert.Equal("bus", read.Text);

        read.Text = "changed";
        await data.UpdateAsync(read, default);
        // The update went through the data client and the query goes through the handler, which
        // must find exactly the one changed note.
        Assert.Equal(created.Id, Assert.Single((await notes.Query.Where(n => n.Text == "changed").ExecuteAsync(default)).Entities).Id);

        await notes.SaveChangesAsync(new MessageBusEntityUpdateCollection<BackEndNote> { Delete = [read] }, default);
        // After the delete, GetOneAsync yields null for the key instead of throwing.
        Assert.Null(await data.GetOneAsync(new BackEndNote { Id = created.Id }, default));

        // Two notes share the text order a, so the query needs ThenBy on Id to fix their order.
        var listed = await notes.SaveChangesAsync(new MessageBusEntityUpdateCollection<BackEndNote> { Create = [new BackEndNote { Text = "order b" }, new BackEndNote { Text = "order a" }, new BackEndNote { Text = "order a" }] }, default);
        var ordered = await notes.Query.Where(n => n.Text.StartsWith("order ")).OrderBy(n => n.Text).ThenBy(n => n.Id).ExecuteAsync(default);
        // SQLite keeps a Guid as its text.
        Assert.Equal(listed.OrderBy(n => n.Text).ThenBy(n => n.Id.ToString(), StringComparer.Ordinal).Select(n => n.Id), ordered.Entities.Select(n => n.Id));

        var master = new BackEndMaster(client.Bus);
        // Subscribes to Note changes filtered with "*", with the changed entities included. It
        // fails if 30 seconds pass without a change.
        var subscription = master.SubscribeChanges().IncludeChanges().Filter("Note", "*").Timeout(TimeSpan.FromSeconds(30));
        // The subscription is loaded before the create below, so the create's change has a
        // listener when it arrives.
        await subscription.LoadAsync(default);
        await using var changes = subscription.GetAsyncEnumerator();
        var made = await data.CreateAsync(new BackEndNote { Text = "data" }, default);
        Assert.True(await changes.MoveNextAsync());
        // A create made over the data client's topic reaches the master's subscription as exactly
        // one change that carries the new note.
        var heard = Assert.IsType<BackEndNote>(Assert.Single(changes.Current.Changes).Entity);
        Assert.Equal((made.Id, "data"), (heard.Id, heard.Text));
        Assert.Equal("data", (await notes.GetOneAsync(new BackEndNote { Id = made.Id }, default)).Text);
        await data.DeleteAsync(made, default);
        // Removes the note again and confirms through the handler that it is gone.
        Assert.Null(await notes.GetOneAsync(new BackEndNote { Id = made.Id }, default));
    }

    [Fact]
    public async Task Program_DataClient_HearsItsTaggedSave_AndGetsOrCreatesOnce()
    {
        await using var client = new Node("client", ("MessageBus:Clients:main:Addresses:0:0", $"tcp://127.0.0.1:{Program.BusPort}"));
        var data = new BackEndNoteDataClient(client.Bus);
        // The client tells the program that it uses the topic once it has learnt that the program serves it.
        await Node.WaitUntilAsync(() => client.Bus.GetTransports().OfType<MessageBusTransport>().Any(t => t.OutgoingRegistrations.Any(r => r.MasterTopics.Any(m => m.Name == "MessageBusDataService_Note"))), "the client's registration");

        // The observable becomes a task before the create, so the notification has a listener when
        // it arrives. FirstAsync takes the first batch that holds the tagged note.
        var heard = data.ChangeNotificationObservable.Where(c => c.Notifications.Any(n => n.Entity.Text == "tagged")).FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();
        // The tag kitchen passed with the save must come back on the change notification.
        var made = await data.CreateAsync(new BackEndNote { Text = "tagged" }, "kitchen", default);
        var change = await heard;
        Assert.Equal("kitchen", change.Tag);
        // The batch holds a single Added notification for the created id.
        Assert.Equal((EntityState.Added, made.Id), (Assert.Single(change.Notifications).State, change.Notifications[0].Entity.Id));

        // Both calls use the same filter string. The assertion expects the first to create, with
        // IsNew true, and the second to find that same note, with IsNew false.
        var first = await data.GetOrCreateAsync("Text == \"once\"", new BackEndNote { Text = "once" }, null!, default);
        var second = await data.GetOrCreateAsync("Text == \"once\"", new BackEndNote { Text = "once" }, null!, default);
        Assert.Equal((true, false, first.Entity.Id), (first.IsNew, second.IsNew, second.Entity.Id));
    }
}

/// <summary>
/// The data client for the program's Note, as the code generator writes one.
/// </summary>
public class BackEndNoteDataClient(IMessageBus messageBus) : MessageBusDataClient<BackEndNote>(messageBus)
{
}

/// <summary>
/// Binds the master handler to context BackEnd and topic BackEndData, the same names given to the
/// entity handler in the tests.
/// </summary>
public class BackEndMasterHandlers(IMessageBus messageBus) : MessageBusRestMasterHandler(messageBus)
{
    public override string ContextName => "BackEnd";
    public override string TopicName => "BackEndData";
}

/// <summary>
/// The master of the program's context (051).
/// </summary>
public class BackEndMaster : MessageBusRestMaster<BackEndMasterHandlers>
{
    public BackEndMaster(IMessageBus messageBus) : base(messageBus) { }
    /// <summary>
    /// Clone builds a new master from the current one through this private constructor.
    /// </summary>
    private BackEndMaster(BackEndMaster source) : base(source) { }
    public override string ContextName => "BackEnd";
    public override string TopicName => "BackEndData";
    public override IMessageBusTopicMaster Clone() => new BackEndMaster(this);
}
