/*
 * Starts the program, links a test node to its bus port, and polls the program's connection report
 * until the report shows the node's registration. It then checks that the program's own entry has
 * a single registration whose host name starts with "BackEnd".
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Platform.MessageBus.Models;

namespace MessageBus.Tests;

public class ProgramTests
{
    [Fact]
    public async Task Program_RunsABusNodeFromItsSettings_ThatTakesANodesRegistrationAndReportsIt()
    {
        using var program = RunningProgram.Start();
        await using var node = new Node("client", ("MessageBus:Clients:program:Addresses:0:0", $"tcp://127.0.0.1:{program.BusPort}"));
        node.Bus.SetLocalTopics(Topics.Echo, null);
        // The program's connection report lists what it learned over the link and its own node.
        ConnectionReport[]? report = null;
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        // Keeps polling until some entry that came over a transport lists a registration from this
        // node.
        while (report == null || !report.Any(r => r.TransportName != null && r.Registrations!.Any(h => h.HostFullName == node.Name)))
        {
            // Fails after 30 seconds, or as soon as the program process has exited.
            Assert.False(DateTime.UtcNow > until || program.HasExited, "no report from the program");
            await Task.Delay(200);
            // The wait for the next report is set up before the request is sent, so a fast reply
            // is not missed. It waits at most one second; on a timeout, report keeps its old value
            // and the loop asks again.
            var next = node.Bus.IncomingReport.Take(1).Timeout(TimeSpan.FromSeconds(1)).ToTask();
            node.Bus.RequestReport();
            try { report = (await next).GetContent<ConnectionReport[]>(); } catch (TimeoutException) { }
        }

        Assert.Contains(report, r => r.TransportName == null && r.Registrations!.Single().HostFullName.StartsWith("BackEnd"));
    }
}
