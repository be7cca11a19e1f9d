using BackEnd;
using Microsoft.AspNetCore.OData;
using Microsoft.Extensions.Options;
using Platform.Edm;
using Platform.Hosting;
using Platform.OpenData.Server;
using Platform.ServerSentEvents;
using Platform.ServerSentEvents.Proxy;
using Platform.Logging.Remote;

var builder = PlatformWebApplication.CreateBuilder(typeof(Program).Assembly);
builder.Host.AddModules();
// OData (039): each model builder's model at odata/{Route}, with its batch handler.
builder.Services.AddControllers().AddPlatformOData(options => options.EnableQueryFeatures(100));
builder.Services.AddOptions<ODataOptions>().Configure<IEnumerable<IEdmServerModelService>>((options, models) =>
{
    foreach (var model in models)
        options.AddRouteComponents($"odata/{model.Route}", model.Model, model.ConfigureServices);
});
builder.Services.AddServerSentEventsProxy();
var app = builder.BuildPlatform();
app.UseServerSentEventsServer();
app.UseRemoteLogging();
app.UseODataBatching();
app.UseRouting();
app.UseSwaggerOpenData();
app.MapControllers();
await app.RunPlatformAsync(CancellationToken.None);
