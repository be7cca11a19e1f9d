using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Modules.Abstract;
using Platform.Modules.Implementation;

// A program on the module host: its module, and the module's one task. Run it with -autoexit to end
// when the task has finished, or without to end on ESC or ENTER; -help lists the other verbs.
var host = new ModuleHost("ModuleHostExample", args) { Folder = AppContext.BaseDirectory };
// Settings (ModuleHostExample.json) and logs next to the program; the host's defaults name c:\logging.
host.DefaultSettings["Logging:Path"] = host.DefaultSettings["Logging:File:Path"] = Path.Combine(AppContext.BaseDirectory, "logs");
host.AddModule(new ExampleModule());
host.Initialize();
return new ModuleRunner(host).Run();

class ExampleModule : ModuleBase
{
    public override string Name => "Example";
}

[Singleton(typeof(IModuleTask))]
class HelloTask(ILogger<HelloTask> logger) : IModuleTask
{
    public Task RunAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Hello from the example module's task");
        return Task.CompletedTask;
    }
}
