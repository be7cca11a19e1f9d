/*
 * Serves a REST controller over a message bus data client and checks its HTTP results end to end.
 * DataTests.Connect returns a server node, a client node and a Note data client. Once the client
 * knows the server's host for the Note data service topic, an ASP.NET Core app on a free port
 * registers that data client as a singleton and maps NotesController from this assembly. A POST
 * must return 201 with a Location whose last segment is the new id. A GET of that id must return
 * the posted text, and an id 100 higher must give 404.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.Asp;
using Platform.MessageBus.Data;

namespace MessageBusData.Tests;

[ApiController]
[Route("notes")]
public class NotesController(IMessageBusDataClient<Note> client) : MessageBusRestControllerBase<Note>(client, ["Id"])
{
    [HttpGet("{id}", Name = "GetNote")]
    public Task<ActionResult<Note>> GetNote(int id, CancellationToken cancellationToken) => GetEntityAsync([id], "10s", cancellationToken);

    [HttpPost]
    public Task<ActionResult<Note>> PostNote(Note note, CancellationToken cancellationToken) => PostEntityAsync(note, "10s", cancellationToken);
}

public class ControllerTests
{
    [Fact]
    public async Task Controller_OverTheDataClient_AnswersHttp()
    {
        var (server, client, notes) = DataTests.Connect();
        // Declared in this order, so at the end the client node is disposed before the server
        // node.
        await using var _s = server;
        await using var _c = client;
        await client.WaitForHostAsync(server.Name, "MessageBusDataService_Note");

        var httpPort = RunningProgram.FreePort();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{httpPort}");
        builder.Services.AddSingleton<IMessageBusDataClient<Note>>(notes);
        // AddApplicationPart makes MVC find NotesController in this test assembly.
        builder.Services.AddControllers().AddApplicationPart(typeof(NotesController).Assembly);
        await using var app = builder.Build();
        app.MapControllers();
        await app.StartAsync();

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{httpPort}") };
        var posted = await http.PostAsJsonAsync("notes", new Note { Text = "over http" });
        Assert.Equal(HttpStatusCode.Created, posted.StatusCode);
        // The last segment of the Location is the new id; for example, ".../notes/1" gives 1, and
        // the not-found check then asks for 101.
        var id = int.Parse(posted.Headers.Location!.Segments.Last());
        Assert.Equal("over http", (await http.GetFromJsonAsync<Note>($"notes/{id}"))!.Text);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"notes/{id + 100}")).StatusCode);
        await app.StopAsync();
    }
}
