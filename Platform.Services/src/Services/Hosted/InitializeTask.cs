/*
 * Base class for initialization steps: the explicit IInitializeTask members forward to protected
 * virtuals, with Order defaulting to 100 and Name and Dependencies defaulting to null. Its service
 * provider comes from the CallStackServiceLocator's current scope rather than a root provider, and
 * the attributes mark it Scoped and alias it to IInitializeTask. The logger may be null when no
 * ILoggerFactory is registered.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Platform.DependencyInjection.Attributes;
using Platform.Services.Abstract;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.Services.Hosted;

[Scoped][ServiceAlias(typeof(IInitializeTask))]
public abstract class InitializeTask : IInitializeTask
{
    protected readonly ILogger             Logger;
    protected readonly IServiceProvider    ServiceProvider;

    protected virtual int      Order => 100;

    public InitializeTask()
    {
        ServiceProvider = CallStackServiceLocator.ServiceScope.ServiceProvider;
        Logger = ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger(GetType());
    }

    int  IInitializeTask.Order => Order;

    protected virtual string Name => null;

    string IInitializeTask.Name => Name;

    protected virtual string[] Dependencies => null;

    string[] IInitializeTask.Dependencies => Dependencies;

    async Task IInitializeTask.RunAsync(CancellationToken cancellationToken)
    {
        // A null Name still concatenates, giving a message that ends in a space.
        Logger?.Debug("Run Initializer Task " + Name, 39, "RunAsync");
        await RunAsync(cancellationToken);
    }

    protected abstract Task RunAsync(CancellationToken cancellationToken);
}
