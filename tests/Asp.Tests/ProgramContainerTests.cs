using System.Net;
using ClickatellGateway;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.Asp;
using Platform.Hosting;
using Platform.Mail;
using Platform.Sms;
using SmtpSink;

namespace Asp.Tests;

/// <summary>
/// Services as the program's own container resolves them (its Program run up to the built host):
/// SMS and mail sent to the loopback stand-ins its settings are pointed at, the identity password
/// generator over 045's generator.
/// </summary>
public class ProgramContainerTests : IDisposable
{
    private readonly DirectoryInfo Folder = Directory.CreateTempSubdirectory("Asp.Tests-");

    public void Dispose() => Folder.Delete(true);

    private WebApplicationFactory<Program> Start(Dictionary<string, string?> settings)
    {
        // The started host's own parts: bus and DNS ports, a database and no log file of the test's own.
        settings["MessageBus:Server:Addresses:0"] = $"tcp://127.0.0.1:{RunningProgram.FreePort()}";
        settings["Dns:Server:Addresses:0"] = $"udp:127.0.0.1:{RunningProgram.FreePort()}";
        settings["Database:ConnectionString"] = $"Data Source={Path.Combine(Folder.FullName, "backend.db")}";
        settings["Logging:File:IsEnabled"] = "false";
        return new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            builder.ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(settings)));
    }

    [Fact]
    public async Task Sms_SentThroughClickatellService_ReachesTheGatewayWithItsText()
    {
        using var gateway = new GatewayServer();
        await using var program = Start(new() { ["Clickatell:WebAddress"] = gateway.WebAddress });

        var service = program.Services.GetRequiredService<ISmsService>();
        await service.SendMessage("+31600000001", "Hello from the back end");

        var message = Assert.Single(gateway.ReceivedMessages);
        Assert.IsType<ClickatellService>(service);
        Assert.Equal(("+31600000001", "Hello from the back end"), (message.To, message.Text));
        Assert.Equal(("backend", "backend", "1"), (message.User, message.Password, message.ApiId));
    }

    [Fact]
    public async Task Mail_SentThroughEMailService_ReachesTheSmtpServerWithItsText()
    {
        using var smtp = new SmtpServer(new IPEndPoint(IPAddress.Loopback, 0));
        await using var program = Start(new() { ["EMail:Port"] = smtp.Port.ToString() });

        var service = program.Services.GetRequiredService<IEMailService>();
        await service.SendAsync((string[])null!, "Subject line", "Body text of the mail", null!, CancellationToken.None);

        var message = Assert.Single(smtp.ReceivedMessages);
        Assert.Equal("backend@localhost", message.From);
        Assert.Equal(["admin@localhost"], message.To);
        Assert.Contains("Subject: Subject line", message.Data);
        Assert.Contains("Body text of the mail", message.Data);
    }

    [Fact]
    public async Task IdentityPasswordGenerator_FollowsTheIdentityPasswordRules()
    {
        await using var program = Start(new());

        var password = program.Services.GetRequiredService<IIdentityPasswordGenerator>().Generate();

        // The identity defaults: 6 characters at least (up to twice that), a digit, an upper- and a
        // lower-case letter and a sign.
        Assert.InRange(password.Length, 6, 12);
        Assert.Contains(password, char.IsDigit);
        Assert.Contains(password, char.IsUpper);
        Assert.Contains(password, char.IsLower);
        Assert.Contains(password, c => !char.IsLetterOrDigit(c));
    }

    [Fact]
    public void WebHostPlatform_WithoutHostConfiguration_BuildsOnKestrel()
    {
        using var host = new HostBuilder()
            .ConfigureWebHostPlatform(web => web.Configure(_ => { }))
            .Build();

        Assert.StartsWith("KestrelServer", host.Services.GetRequiredService<IServer>().GetType().Name);
    }
}
