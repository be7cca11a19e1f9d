/*
 * Mounts App at #app, adds module registrations, then runs the host.
 */
using BlazorHost.Example;
using Platform.Hosting;

var builder = await PlatformBlazorApplication.CreateBuilderAsync();
builder.RootComponents.Add<App>("#app");
builder.AddModules();
await builder.Build().RunPlatformAsync();
