/*
 * Exposes the program's notes as an OData entity set in a short-lived ASP.NET Core host and drives
 * that set over HTTP. BusNotesController turns each OData key route into a call on
 * OpenDataCrudServiceController, wrapping the key in a one-element array. That base works through
 * the IMessageBusDataClient registered in the host. The test waits for the bus to carry the Note
 * data topic, then builds the host on a free port with an EDM model whose set name matches the
 * controller. It takes one note through create, read, patch, a refused put with another key,
 * delete and a 404 read.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.ModelBuilder;
using Platform.MessageBus.Data;
using Platform.OpenData.Implementation;
using BackEndNote = BackEnd.Data.Note;

namespace MessageBusData.Tests;

/// <summary>
/// The OData entity set BusNotes over the data client of the program's notes (056's controller base).
/// </summary>
public class BusNotesController(IMessageBusDataClient<BackEndNote> client) : OpenDataCrudServiceController<BackEndNote>(client, ["Id"])
{
    /// <summary>
    /// EnableQuery lets OData query options apply to the SingleResult that OnGet builds. The key
    /// goes in as a one-item array, in line with the single key name Id given to the base.
    /// </summary>
    [EnableQuery]
    public Task<SingleResult<BackEndNote>> Get(Guid key, CancellationToken cancellationToken) => OnGet([key], cancellationToken);

    public Task<IActionResult> Post([FromBody] BackEndNote note, CancellationToken cancellationToken) => OnPostAsync(note, cancellationToken);

    /// <summary>
    /// Delta holds only the properties present in the request body, so the test's patch sends
    /// nothing but Text.
    /// </summary>
    public Task<IActionResult> Patch(Guid key, Delta<BackEndNote> delta, CancellationToken cancellationToken) => OnPatchAsync([key], delta, cancellationToken);

    /// <summary>
    /// The route key and the body's Id both reach OnPutAsync, and the test expects 400 when they
    /// differ.
    /// </summary>
    public Task<IActionResult> Put(Guid key, [FromBody] BackEndNote note, CancellationToken cancellationToken) => OnPutAsync([key], note, cancellationToken);

    public Task<IActionResult> Delete(Guid key, CancellationToken cancellationToken) => OnDeleteAsync([key], cancellationToken);
}

[Collection(nameof(ProgramCollection))]
public class ODataControllerTests(ProgramFixture fixture)
{
    [Fact]
    public async Task ODataController_OverTheProgramsNoteDataServer_CreatesReadsPatchesDeletes_AndRefusesAPutForAnotherKey()
    {
        // The configuration pair points this node's client named main at the program's bus port
        // over TCP.
        await using var client = new Node("odata", ("MessageBus:Clients:main:Addresses:0:0", $"tcp://127.0.0.1:{fixture.Program.BusPort}"));
        // Waits until a transport carries the program's registration of the Note data topic, so
        // the HTTP calls below have a server to reach. The wait gives up after 60 seconds.
        await client.Bus.WaitForTransportAsync(t => t.IncomingRegistrations.Any(r => r.HasSlaveTopic("MessageBusDataService_Note")), TimeSpan.FromSeconds(60), CancellationToken.None);

        var httpPort = RunningProgram.FreePort();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{httpPort}");
        // The controller's constructor receives this singleton, which is built over the node's
        // bus.
        builder.Services.AddSingleton<IMessageBusDataClient<BackEndNote>>(new BackEndNoteDataClient(client.Bus));
        var model = new ODataConventionModelBuilder();
        // OData routing conventions pair BusNotes with BusNotesController, so the set name must be
        // the controller name without its Controller suffix.
        model.EntitySet<BackEndNote>("BusNotes");
        // AddApplicationPart lets MVC find BusNotesController in the test assembly. The route
        // prefix odata matches the HttpClient's base address.
        builder.Services.AddControllers().AddApplicationPart(typeof(BusNotesController).Assembly)
            .AddOData(options => options.AddRouteComponents("odata", model.GetEdmModel()));
        await using var app = builder.Build();
        app.MapControllers();
        await app.StartAsync();

        // The trailing slash keeps relative URIs such as BusNotes under /odata/ instead of
        // replacing the last path segment.
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{httpPort}/odata/") };
        var posted = await http.PostAsJsonAsync("BusNotes", new { Text = "odata" });
        Assert.Equal(HttpStatusCode.Created, posted.StatusCode);
        // The client sent no Id, so the id is read from the created entity in the 201 body.
        var id = JsonDocument.Parse(await posted.Content.ReadAsStringAsync()).RootElement.GetProperty("Id").GetGuid();
        Assert.Equal("odata", (await http.GetFromJsonAsync<BackEndNote>($"BusNotes({id})"))!.Text);

        Assert.Equal(HttpStatusCode.NoContent, (await http.PatchAsJsonAsync($"BusNotes({id})", new { Text = "patched" })).StatusCode);
        Assert.Equal("patched", (await http.GetFromJsonAsync<BackEndNote>($"BusNotes({id})"))!.Text);
        // The body carries a new Guid while the URL names the created note, and the mismatch is
        // refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync($"BusNotes({id})", new { Id = Guid.NewGuid(), Text = "other" })).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"BusNotes({id})")).StatusCode);
        // A read after the delete gives 404 for the same key.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"BusNotes({id})")).StatusCode);
        await app.StopAsync();
    }
}
