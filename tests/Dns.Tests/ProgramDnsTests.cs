/*
 * Starts the program as a running process, waits for its DNS endpoint, then points a DNS client at
 * that port and checks the answers it gets from the program's records. The A, TXT and SRV queries
 * each return one record named as asked, an unknown name returns an empty list, and a relative
 * service name over multicast resolves to one URL.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Dns;
using Platform.Dns.Client.Services;
using Platform.Dns.Enums;

namespace Dns.Tests;

public class ProgramDnsTests
{
    [Fact]
    public async Task ProgramsDnsServer_AnswersTheClientsQueries_FromItsRecords()
    {
        using var program = RunningProgram.Start();
        // Waiting for the log line keeps the queries from racing the server's start.
        await program.WaitForAsync("Dns Server endpoint started");

        // The single Servers entry sends every query to the program's DNS port on loopback.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["dns:client:Servers:0"] = $"127.0.0.1:{program.DnsPort}" })
            .Build();
        var services = new ServiceCollection().AddLogging();
        Platform.Dns.Client.Module.ConfigureServices(services, configuration);
        using var provider = services.BuildServiceProvider();
        // The cast throws if the module registers some other IDnsClient implementation.
        var client = (DnsClient)provider.GetRequiredService<IDnsClient>();

        var a = await client.GetAddress4Async("backend.local", DnsProtocol.Udp, TimeSpan.Zero, CancellationToken.None);
        var txt = await client.GetTxtAsync("_http._tcp.local", DnsProtocol.Udp, TimeSpan.Zero, CancellationToken.None);
        var srv = await client.GetSrvAsync("_http._tcp.local", DnsProtocol.Udp, TimeSpan.Zero, CancellationToken.None);
        // A name without records gives an empty list and no exception.
        var none = await client.GetAddress4Async("nothing.local", DnsProtocol.Udp, TimeSpan.Zero, CancellationToken.None);
        // As the message bus asks for its "dns:" addresses: a relative service name, over mDNS.
        var urls = await client.ResolveServiceUrlsAsync("_http._tcp", DnsProtocol.Multicast, TimeSpan.Zero, CancellationToken.None);

        // Each answer carries the name asked, not its record's name relative to the domain.
        Assert.Equal(("backend.local", "127.0.0.1"), (Assert.Single(a).Name, a[0].Address));
        Assert.Equal(["scheme=http", "path=/"], Assert.Single(txt).Text);
        Assert.Equal("_http._tcp.local", txt[0].Name);
        // The expected URL below is built from these values: the SRV target and port, with the
        // scheme and path from the TXT strings.
        Assert.Equal(("_http._tcp.local", 5000, "backend.local"), (Assert.Single(srv).Name, srv[0].Port, srv[0].Target));
        Assert.Empty(none);
        Assert.Equal(["http://backend.local:5000/"], urls);
    }
}
