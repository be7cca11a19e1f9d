/*
 * Tests the platform's configuration handling: "{:Key}" variables replaced by other keys' values,
 * platform options bound over default settings, design-time configuration, and settings files
 * served from embedded resources. Each host comes from Hosts.Create with an in-memory dictionary,
 * and an optional hook can adjust the builder before it is built.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Platform.Hosting;

namespace Hosting.Tests;

public class ConfigurationTests
{
    private static IHost Build(Dictionary<string, string?> settings, Action<IHostBuilder>? builder = null)
    {
        var hostBuilder = Hosts.Create(settings, _ => { });
        // Lets a test register default settings before the host is built.
        builder?.Invoke(hostBuilder);
        return hostBuilder.BuildPlatform();
    }

    [Fact]
    public void UsePlatform_ExpandsVariables_AndBindsPlatformOptionsOverTheDefaultSettings()
    {
        using var host = Build(new()
        {
            ["Db:Host"] = "srv",
            ["Db:Port"] = "1433",
            ["Db:Address"] = "{:Db:Host}:{:Db:Port}",
            ["Db:Url"] = "tcp://{:Db:Address}/{:Db:Missing}x",
            ["App:ServiceName"] = "Shop",
            ["App:HostName"] = "{:Db:Host}"
        }, b => b.SetDefaultSetting("App:ServiceName", "Default").SetDefaultSetting("App:InstanceName", "one"));

        var configuration = host.Services.GetRequiredService<IConfiguration>();
        Assert.Equal("srv:1433", configuration["Db:Address"]);
        Assert.Equal("tcp://srv:1433/x", configuration.GetSection("Db")["Url"]);

        var options = host.Services.GetRequiredService<IOptions<PlatformOptions>>().Value;
        Assert.Equal("Shop", options.ServiceName);
        Assert.Equal("one", options.InstanceName);
        // FullHostName is expected to be service name, host name and instance name joined by
        // colons; HostName is the variable "{:Db:Host}", so it reads "srv".
        Assert.Equal("Shop:srv:one", options.FullHostName);
    }

    [Fact]
    public void ConfigurationVariables_ThrowOnAReferenceLoop()
    {
        // A refers to B and B refers to A, so expansion would never end; reading the value is
        // expected to throw, while building the host is not.
        using var host = Build(new() { ["A"] = "{:B}", ["B"] = "<{:A}>" });

        var error = Assert.Throws<Exception>(() => host.Services.GetRequiredService<IConfiguration>()["A"]);
        Assert.Contains("infinite reference loop", error.Message);
    }

    [Fact]
    public void ConfigurationVariables_KeepTheTextAfterAnUnclosedBrace()
    {
        using var host = Build(new() { ["Db:Host"] = "srv", ["Db:Filter"] = "{:Db:Host} {name" });

        // An opening brace with no closing brace stays as literal text after the earlier variable
        // is replaced.
        Assert.Equal("srv {name", host.Services.GetRequiredService<IConfiguration>()["Db:Filter"]);
    }

    [Fact]
    public void CreateDesignTimeConfiguration_LayersTheSettingsFileOverTheHostDefaults()
    {
        // Built without a host; the expected values come partly from the host defaults and partly
        // from the settings file.
        var configuration = PlatformHost.CreateDesignTimeConfiguration();

        Assert.Equal("Warning", configuration["Logging:LogLevel:Default"]);
        Assert.Equal("true", configuration["Logging:Console:IsEnabled"]);
        Assert.Equal("Corner shop", configuration["Shop:Name"]);
        Assert.False(string.IsNullOrEmpty(configuration["App:Version"]));
    }

    [Fact]
    public void EmbeddedResourceFileProvider_ServesManifestResourcesAsSettingsFiles()
    {
        var provider = new EmbeddedResourceFileProvider(typeof(ConfigurationTests).Assembly);
        // Resource names carry a prefix, so the file is found by how its name ends.
        var file = provider.GetDirectoryContents("").Single(f => f.Name.EndsWith("appsettings.default.json"));

        var configuration = new ConfigurationBuilder().AddJsonFile(provider, file.Name, false, false).Build();

        Assert.Equal("Corner shop", configuration["Shop:Name"]);
        // An unknown name gives a file info that reports it does not exist.
        Assert.False(provider.GetFileInfo("missing.json").Exists);
    }
}
