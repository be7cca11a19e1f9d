/*
 * Runs a master connection background task against a two-node bus and checks that it settles on
 * the host serving its topic, with exactly one change. The server node listens on a free TCP port
 * and serves Echo; the client node connects to that port and uses Echo. Once the client knows the
 * server's host for Echo, the task is started and polled until ConnectedHostname is set, and then
 * it is cancelled. The task records each old and new hostname it is told about.
 */
using Platform.Hosting;
using Platform.MessageBus.Tasks;

namespace MessageBus.Tests;

/// <summary>
/// A master's connection task: it keeps the cheapest host that serves "Echo".
/// </summary>
public class EchoConnectionTask : MessageBusMasterConnectionBackgroundTask
{
    public EchoConnectionTask() => HostnamePattern = "";

    protected override string TopicName => "Echo";

    public List<(string? Old, string? New)> Changes { get; } = new();

    protected override Task<bool> OnConnectionChangedAsync(string? oldHostname, string? newHostname, CancellationToken cancellationToken)
    {
        // Writes to Changes take a lock; the test reads the list only after the run has ended.
        lock (Changes) Changes.Add((oldHostname, newHostname));
        return Task.FromResult(true);
    }
}

public class ConnectionTaskTests
{
    [Fact]
    public async Task MasterConnectionTask_FollowsTheHostServingItsTopic()
    {
        var port = RunningProgram.FreePort();
        await using var server = new Node("server", ("MessageBus:Server:Addresses:0", $"tcp://127.0.0.1:{port}"));
        server.Bus.SetLocalTopics(Topics.Echo, null);
        await using var client = new Node("client", ("MessageBus:Clients:main:Addresses:0:0", $"tcp://127.0.0.1:{port}"));
        client.Bus.SetLocalTopics(null, Topics.Echo);
        // Waiting here means the host is already known when the task starts, so the first recorded
        // change goes from null to the server.
        await client.WaitForHostAsync(server.Name, "Echo");

        var task = new EchoConnectionTask();
        using var stop = new CancellationTokenSource();
        var run = ((IBackgroundTask)task).RunAsync(stop.Token);
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (task.ConnectedHostname == null)
        {
            Assert.False(DateTime.UtcNow > until, "no connected host");
            await Task.Delay(100);
        }
        stop.Cancel();
        // Cancelling ends the run with OperationCanceledException, which is swallowed; any other
        // exception still fails the test.
        try { await run; } catch (OperationCanceledException) { }

        Assert.Equal(server.Name, task.ConnectedHostname);
        // Single requires exactly one recorded change.
        Assert.Equal((null, server.Name), task.Changes.Single());
    }
}
