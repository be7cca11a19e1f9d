using BackEnd;
using Platform.Hosting;
using Platform.Logging.Remote;
using Platform.MessageBus.Asp;

var builder = PlatformWebApplication.CreateBuilder(typeof(Program).Assembly);
builder.Host.AddModules();
builder.Services.AddWebSocketsMessageBusServer();
var app = builder.BuildPlatform();
app.UseRemoteLogging();
app.UseWebSockets();
app.UseWebSocketsMessageBusServer();
await app.RunPlatformAsync(CancellationToken.None);
