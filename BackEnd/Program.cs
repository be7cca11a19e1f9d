using BackEnd;
using Platform.Hosting;

var builder = PlatformWebApplication.CreateBuilder(typeof(Program).Assembly);
builder.Host.AddModules();
var app = builder.BuildPlatform();
await app.RunPlatformAsync(CancellationToken.None);
