using BackEnd;
using Platform.Hosting;
using Platform.Logging.Remote;

var builder = PlatformWebApplication.CreateBuilder(typeof(Program).Assembly);
builder.Host.AddModules();
var app = builder.BuildPlatform();
app.UseRemoteLogging();
await app.RunPlatformAsync(CancellationToken.None);
