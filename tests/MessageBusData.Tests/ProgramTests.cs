using System.Diagnostics;
using System.Net;
using Platform.MessageBus;
using Platform.MessageBus.Data;
using Platform.MessageBus.Rest;
using Platform.MessageBus.Rest.Master.Queryable;
using BackEndNote = BackEnd.Data.Note;

namespace MessageBusData.Tests;

public class ProgramTests
{
    /// <summary>
    /// The program (BackEnd/) started as it runs, on free ports.
    /// </summary>
    internal static Process StartProgram(int httpPort, out Func<string> output, int? busPort = null, string? database = null)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var directory = Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "BackEnd", "bin", bin.Parent.Name, bin.Name);
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        info.Environment["Logging__File__IsEnabled"] = "false";
        info.Environment["MessageBus__Server__Addresses__0"] = $"tcp://127.0.0.1:{busPort ?? Node.FreePort()}";
        // A database of its own: runs started together would race to create one file.
        info.Environment["Database__ConnectionString"] = $"Data Source={database ?? Path.Combine(Path.GetTempPath(), $"busdata-{Guid.NewGuid():N}.db")}";
        info.ArgumentList.Add(Path.Combine(directory, "BackEnd.dll"));
        info.ArgumentList.Add("--urls");
        info.ArgumentList.Add($"http://127.0.0.1:{httpPort}");
        var process = Process.Start(info)!;
        var lines = new System.Text.StringBuilder();
        process.OutputDataReceived += (_, e) => { lock (lines) lines.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (lines) lines.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        output = () => { lock (lines) return lines.ToString(); };
        return process;
    }

    [Fact]
    public async Task Program_AcceptsABusPeerOverWebSocketOnItsHttpPort_AndAnswersPlainRequestsThere400()
    {
        var httpPort = Node.FreePort();
        using var program = StartProgram(httpPort, out var output);
        try
        {
            using var http = new HttpClient();
            HttpResponseMessage? plain = null;
            // Until the bus host listens on /bus, the request falls through to routing (404).
            for (var attempt = 0; plain == null || (plain.StatusCode == HttpStatusCode.NotFound && attempt < 200); attempt++)
            {
                if (plain != null) await Task.Delay(100);
                try { plain = await http.GetAsync($"http://127.0.0.1:{httpPort}/bus"); }
                catch (HttpRequestException) when (attempt < 200 && !program.HasExited) { await Task.Delay(100); }
            }
            Assert.Equal(HttpStatusCode.BadRequest, plain.StatusCode);

            await using var peer = new Node("peer", false, ("MessageBus:Clients:main:Addresses:0:0", $"ws://127.0.0.1:{httpPort}/bus"));
            await Node.WaitUntilAsync(() => output().Contains("Accepted incoming connection WS") && peer.Bus.GetTransports().Length == 1, "the WebSocket bus connection");
        }
        catch (Exception e)
        {
            throw new Exception(output(), e);
        }
        finally
        {
            if (!program.HasExited) program.Kill();
        }
    }

    [Fact]
    public async Task Program_ServesItsContextOverTheBus_ToTheMasterClientsAndTheDataClient()
    {
        var busPort = Node.FreePort();
        var database = Path.Combine(Path.GetTempPath(), $"backend-{Guid.NewGuid():N}.db");
        using var program = StartProgram(Node.FreePort(), out var output, busPort, database);
        try
        {
            await using var client = new Node("client", false, ("MessageBus:Clients:main:Addresses:0:0", $"tcp://127.0.0.1:{busPort}"));
            var notes = new Platform.MessageBus.Rest.Master.MessageBusRestMasterEntityHandler<BackEndNote>(client.Bus, "BackEndData", "BackEnd");
            var data = new BackEndNoteDataClient(client.Bus);
            client.Bus.AddSupportedOutgoingTopic("BackEndData", "1");
            await client.Bus.WaitForTransportAsync(t => t.IncomingRegistrations.Any(r => r.HasSlaveTopic("BackEndData") && r.HasSlaveTopic("MessageBusDataService_Note")), TimeSpan.FromSeconds(60), CancellationToken.None);

            var created = Assert.Single(await notes.SaveChangesAsync(new MessageBusEntityUpdateCollection<BackEndNote> { Create = [new BackEndNote { Text = "bus" }] }, default));
            var read = await data.GetOneAsync(new BackEndNote { Id = created.Id }, default);
            Assert.Equal("bus", read.Text);

            read.Text = "changed";
            await data.UpdateAsync(read, default);
            Assert.Equal(created.Id, Assert.Single((await notes.Query.Where(n => n.Text == "changed").ExecuteAsync(default)).Entities).Id);

            await notes.SaveChangesAsync(new MessageBusEntityUpdateCollection<BackEndNote> { Delete = [read] }, default);
            Assert.Null(await data.GetOneAsync(new BackEndNote { Id = created.Id }, default));

            var listed = await notes.SaveChangesAsync(new MessageBusEntityUpdateCollection<BackEndNote> { Create = [new BackEndNote { Text = "order b" }, new BackEndNote { Text = "order a" }, new BackEndNote { Text = "order a" }] }, default);
            var ordered = await notes.Query.Where(n => n.Text.StartsWith("order ")).OrderBy(n => n.Text).ThenBy(n => n.Id).ExecuteAsync(default);
            // SQLite keeps a Guid as its text.
            Assert.Equal(listed.OrderBy(n => n.Text).ThenBy(n => n.Id.ToString(), StringComparer.Ordinal).Select(n => n.Id), ordered.Entities.Select(n => n.Id));

            var master = new BackEndMaster(client.Bus);
            var subscription = master.SubscribeChanges().IncludeChanges().Filter("Note", "*").Timeout(TimeSpan.FromSeconds(30));
            await subscription.LoadAsync(default);
            await using var changes = subscription.GetAsyncEnumerator();
            var made = await data.CreateAsync(new BackEndNote { Text = "data" }, default);
            Assert.True(await changes.MoveNextAsync());
            var heard = Assert.IsType<BackEndNote>(Assert.Single(changes.Current.Changes).Entity);
            Assert.Equal((made.Id, "data"), (heard.Id, heard.Text));
            Assert.Equal("data", (await notes.GetOneAsync(new BackEndNote { Id = made.Id }, default)).Text);
            await data.DeleteAsync(made, default);
            Assert.Null(await notes.GetOneAsync(new BackEndNote { Id = made.Id }, default));
        }
        catch (Exception e)
        {
            throw new Exception(output(), e);
        }
        finally
        {
            if (!program.HasExited) program.Kill();
            program.WaitForExit();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(database);
        }
    }
}

/// <summary>
/// The data client for the program's Note, as the code generator writes one.
/// </summary>
public class BackEndNoteDataClient(IMessageBus messageBus) : MessageBusDataClient<BackEndNote>(messageBus)
{
}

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
    private BackEndMaster(BackEndMaster source) : base(source) { }
    public override string ContextName => "BackEnd";
    public override string TopicName => "BackEndData";
    public override IMessageBusTopicMaster Clone() => new BackEndMaster(this);
}
