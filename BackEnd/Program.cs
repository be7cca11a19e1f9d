using BackEnd;
using Platform.Hosting;
using Platform.ServerSentEvents;
using Platform.ServerSentEvents.Proxy;
using Platform.Logging.Remote;

var builder = PlatformWebApplication.CreateBuilder(typeof(Program).Assembly);
builder.Host.AddModules();
builder.Services.AddServerSentEventsProxy();
var app = builder.BuildPlatform();
app.UseServerSentEventsServer();
app.UseRemoteLogging();
await app.RunPlatformAsync(CancellationToken.None);
