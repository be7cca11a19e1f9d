using System.Net;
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
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Stun:Hostname"] = "127.0.0.1",
                ["Stun:Port"] = $"{server.EndPoint.Port}"
            })
            .Build();
        var services = new ServiceCollection();
        Platform.Stun.Module.ConfigureServices(services, configuration);
        using var provider = services.BuildServiceProvider();

        var result = await provider.GetRequiredService<IStunClient>().QueryAsync(IPAddress.Loopback, CancellationToken.None);

        // The mapped address is the client socket's own endpoint: no translation on the way.
        Assert.Equal(NetworkType.OpenInternet, result.NetworkType);
        Assert.Equal(IPAddress.Loopback, result.MappedAddress!.Address);
        Assert.NotEqual(server.EndPoint.Port, result.MappedAddress.Port);
    }
}
