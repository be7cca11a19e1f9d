/*
 * Startup task that runs every entity's factory stages and then builds the metadata service
 * synchronously, returning an already completed task.
 */
using Platform.Hosting;

namespace Platform.Metadata;

internal class MetadataInitializer: InitializeTask
{
    private readonly IMetadataServiceBuilder MetadataService;

    public MetadataInitializer( IMetadataServiceBuilder metadataService )
    {
        MetadataService = metadataService;
    }

    protected override Task RunAsync( CancellationToken cancellationToken )
    {
        MetadataService.RunFactories();
        MetadataService.Build();
        return Task.CompletedTask;
    }
}
