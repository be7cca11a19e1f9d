using BackEnd.Data;
using BackEnd.OpenData;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform;
using Platform.ChangeTracker;
using Platform.Hosting;
using Platform.Logging;
using Platform.Metadata;

namespace OpenData.Tests;

/// <summary>
/// The program's entity through the metadata (049/062) and change-tracker (053) Modules, with the program's own
/// NoteMetadata registration, and the start-up initializer that builds the metadata service.
/// </summary>
[Collection(nameof(BackEndCollection))]
public class MetadataTests
{
    [Fact]
    public async Task MetadataService_DescribesTheProgramsNote_AndTheChangeTrackerReportsItsChange()
    {
        var services = new ServiceCollection().AddLogging();
        var configuration = new ConfigurationBuilder().Build();
        services.AddSingleton(typeof(IBulkLogger<>), typeof(BulkLogger<>));
        Platform.Services.Module.ConfigureServices(services, configuration);
        Platform.Signals.Module.ConfigureServices(services, configuration);
        Platform.Metadata.Module.ConfigureServices(services, configuration);
        Platform.Metadata.Reflection.Module.ConfigureServices(services, configuration);
        Platform.ChangeTracker.Module.ConfigureServices(services, configuration);
        services.AddSingleton<NoteMetadata>().AddSingleton<IMetadataEntity>(s => s.GetRequiredService<NoteMetadata>());
        using var provider = services.BuildServiceProvider();
        ServiceHost.SetProvider(provider);
        await provider.RunInitializersAsync();

        var note = provider.GetRequiredService<IMetadataService>().GetMetadata<Note>();
        Assert.Equal("Notes", note.TableName);
        Assert.Equal(["Id", "Text", "DateCreated"], note.Properties.Keys);
        Assert.Equal("Id", Assert.Single(note.KeyProperties).PropertyName);

        var context = provider.GetRequiredService<IEntityContext>();
        var entry = context.Attach(new Note { Id = Guid.NewGuid(), Text = "one" });
        Assert.True(entry.SetValue(nameof(Note.Text), "two"));
        Assert.Equal(EntityEntryState.Changed, Assert.Single(context.GetChanges()).State);
    }
}
