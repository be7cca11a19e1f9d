using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Stun.Enums;
using Platform.Stun.Interfaces;

namespace Dns.Tests;

public class StunTests
{
    [Fact]
    public async Task StunClient_GetsTheMappedAddress_FromTheServerItsSettingsName()
    {
        using var server = new StunServer.StunServer(new IPEndPoint(IPAddress.Loopback, 0));
        using var provider = StunServices(server.EndPoint.Port);

        var result = await provider.GetRequiredService<IStunClient>().QueryAsync(IPAddress.Loopback, CancellationToken.None);

        // The mapped address is the client socket's own endpoint: no translation on the way.
        Assert.Equal(NetworkType.OpenInternet, result.NetworkType);
        Assert.Equal(IPAddress.Loopback, result.MappedAddress!.Address);
        Assert.NotEqual(server.EndPoint.Port, result.MappedAddress.Port);
    }

    [Fact]
    public async Task StunClient_ReportsUdpBlocked_WhenNothingAnswers()
    {
        // A bound socket that never replies. The client's seven attempts wait 500 ms doubling to
        // 32 s, 63.5 s in all; the bound fails the test rather than waiting for ever.
        using var silent = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        silent.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        using var provider = StunServices(((IPEndPoint)silent.LocalEndPoint!).Port);

        var result = await provider.GetRequiredService<IStunClient>().QueryAsync(IPAddress.Loopback, CancellationToken.None)
            .WaitAsync(TimeSpan.FromSeconds(90));

        Assert.Equal(NetworkType.UdpBlocked, result.NetworkType);
    }

    [Fact]
    public async Task StunClient_KeepsOneMapping_AcrossTheTests()
    {
        // Bound to any address, the socket's own endpoint differs from the mapped 127.0.0.1, as
        // behind a NAT that keeps the port. The stand-in answers no change request, so tests 2 and
        // 3 each wait out their 63.5 s; the bound fails the test rather than waiting for ever.
        using var server = new StunServer.StunServer(new IPEndPoint(IPAddress.Loopback, 0));
        using var provider = StunServices(server.EndPoint.Port);

        var result = await provider.GetRequiredService<IStunClient>().QueryAsync(IPAddress.Any, CancellationToken.None)
            .WaitAsync(TimeSpan.FromSeconds(180));

        Assert.Equal(NetworkType.PortRestrictedCone, result.NetworkType);
        Assert.Equal(IPAddress.Loopback, result.MappedAddress!.Address);
    }

    private static ServiceProvider StunServices(int port)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Stun:Hostname"] = "127.0.0.1",
                ["Stun:Port"] = $"{port}"
            })
            .Build();
        var services = new ServiceCollection();
        Platform.Stun.Module.ConfigureServices(services, configuration);
        return services.BuildServiceProvider();
    }
}
