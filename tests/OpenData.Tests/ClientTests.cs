/*
 * Runs a full add, query, update and delete cycle on notes through an OData client whose model
 * comes from the running back end's own $metadata. The test fills the static Csdl first, because
 * GetEdmModel reads whatever the field holds. It then registers a named HttpClient, the context
 * type and the platform's services, and takes the context from the factory.
 */
using BackEnd.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Platform.OpenData;

namespace OpenData.Tests;

/// <summary>
/// The program's OData client side (056): an HttpDataServiceContext over the named HttpClient, resolved through the
/// part's factory, reading and writing the program's notes.
/// </summary>
public class NotesClient(IHttpClientFactory httpClientFactory) : HttpDataServiceContext(httpClientFactory)
{
    /// <summary>The service's CSDL, read from its $metadata before the first context is made.</summary>
    public static string Csdl = "";

    /// <summary>
    /// Parses the current value of the static field each time it is called, so the field must be
    /// set before the context needs its model.
    /// </summary>
    protected override IEdmModel GetEdmModel() => LoadEdmFromString(Csdl);

    protected override string Namespace => "BackEnd.OpenData";
}

[Collection(nameof(BackEndCollection))]
public class ClientTests(BackEndFixture backEnd)
{
    [Fact]
    public async Task Client_AddsQueriesUpdatesAndDeletesTheProgramsNotes()
    {
        NotesClient.Csdl = await backEnd.Client.GetStringAsync($"{backEnd.ODataUrl}/$metadata");
        var services = new ServiceCollection();
        // With a trailing slash, a relative path such as Notes resolves below v1 instead of
        // replacing that last segment.
        services.AddHttpClient(nameof(NotesClient), c => c.BaseAddress = new Uri(backEnd.ODataUrl + "/"));
        services.AddTransient<NotesClient>();
        Platform.OpenData.Module.ConfigureServices(services);
        using var provider = services.BuildServiceProvider();
        var client = provider.GetRequiredService<IHttpDataServiceFactory>().GetDataService<NotesClient>();
        // A fresh GUID in the text lets the query find this test's note alone, even when other
        // notes exist.
        var text = $"client {Guid.NewGuid()}";

        var note = new Note { Text = text };
        client.AddObject("Notes", note);
        await client.SaveChangesAsync();
        // The test expects SaveChangesAsync to fill in the key from the service's reply.
        Assert.NotEqual(Guid.Empty, note.Id);

        var read = await client.CreateQuery<Note>("Notes").Where(n => n.Text == text).ExecuteFirstAsync(CancellationToken.None);
        Assert.Equal(note.Id, read.Id);

        read.Text = text + " changed";
        client.UpdateObject(read);
        await client.SaveChangesAsync();
        // The update is checked by reading the note again by Id; exactly one row must come back,
        // carrying the new text.
        var changed = await client.CreateQuery<Note>("Notes").Where(n => n.Id == note.Id).ExecuteToListAsync(CancellationToken.None);
        Assert.Equal(text + " changed", Assert.Single(changed).Text);

        client.DeleteObject(read);
        await client.SaveChangesAsync();
        // After the delete, the same filter by Id must match nothing.
        Assert.Empty(await client.CreateQuery<Note>("Notes").Where(n => n.Id == note.Id).ExecuteToListAsync(CancellationToken.None));
    }
}
