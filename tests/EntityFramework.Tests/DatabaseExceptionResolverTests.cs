/*
 * Checks that IDatabaseExceptionResolver.RetryAsync retries a concurrency conflict under the
 * Concurrency options but not under the Deadlock options. The action throws
 * DbUpdateConcurrencyException on its first call only: with Concurrency it runs twice and no
 * exception escapes; with Deadlock it runs once and the failure surfaces as
 * SqlUnresolvedException.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Delays.Options;
using Platform.Delays.Services;
using Platform.Logging;
using Platform.Sql;

namespace EntityFramework.Tests;

public class DatabaseExceptionResolverTests
{
    [Theory]
    [InlineData(true, 2, null)]
    [InlineData(false, 1, typeof(SqlUnresolvedException))]
    public async Task RetryAsync_RetriesAConcurrencyConflictOnlyWhereTheOptionsSaySo(bool concurrency, int tries, Type? expected)
    {
        var configuration = new ConfigurationBuilder().Build();
        // The empty configuration is both registered and handed to the two modules.
        var services = new ServiceCollection().AddLogging().AddSingleton(typeof(IBulkLogger<>), typeof(BulkLogger<>)).AddSingleton<IConfiguration>(configuration);
        Platform.Services.Module.ConfigureServices(services, configuration);
        Platform.Sql.Module.ConfigureServices(services, configuration);
        await using var provider = services.BuildServiceProvider();
        var resolver = provider.GetRequiredService<IDatabaseExceptionResolver>();
        // A zero fixed delay lets the retry happen at once.
        var options = (concurrency ? SqlRetryOptions.Concurrency : SqlRetryOptions.Deadlock)
            .WithDelay(new FixedDelayAlgorithm(new FixedDelaySettings { Delay = "0s" }));
        var count = 0;

        var exception = await Record.ExceptionAsync(() => resolver.RetryAsync(() =>
        {
            // Only the first call throws, so a single retry is enough to succeed.
            if (++count == 1) throw new DbUpdateConcurrencyException("changed by another writer");
            return Task.CompletedTask;
        }, options));

        Assert.Equal(expected, exception?.GetType());
        Assert.Equal(tries, count);
    }
}
