using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MessageBusData.Tests;

/// <summary>
/// The bus node's own part here: 008's registrations, and a context on an in-memory SQLite database.
/// </summary>
public sealed partial class Node
{
    private readonly SqliteConnection Connection = new("Data Source=:memory:");

    partial void AddServices(ServiceCollection services, IConfiguration configuration)
    {
        Platform.MessageBus.Rest.Slave.Module.ConfigureServices(services, configuration);
        Connection.Open();
        services.AddDbContext<ShopContext>(o => o.UseSqlite(Connection));
        using var context = new ShopContext(new DbContextOptionsBuilder<ShopContext>().UseSqlite(Connection).Options);
        context.Database.EnsureCreated();
    }

    partial void OnDisposed() => Connection.Dispose();
}
