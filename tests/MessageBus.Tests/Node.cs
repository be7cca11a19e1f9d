using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// The bus node's own part here: the Echo topic's per-message handler.
/// </summary>
public sealed partial class Node
{
    partial void AddServices(ServiceCollection services, IConfiguration configuration) => services.AddScoped<MessageBus.Tests.UpperHandler>();
}
