/*
 * Checks where an inserted configuration source lands among the WebAssembly host configuration's
 * sources, and which value wins.
 */
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Memory;
using Platform.Hosting;

namespace Components.Tests;

public class BlazorHostTests
{
    [Fact]
    public void Settings_inserted_into_the_WebAssembly_configuration_sit_below_its_own_sources()
    {
        var configuration = new WebAssemblyHostConfiguration();
        configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["App:Name"] = "site" });
        var settings = new MemoryConfigurationSource { InitialData = new Dictionary<string, string?> { ["App:Name"] = "default", ["App:Port"] = "5000" } };

        // Index 0 has the lowest precedence, so App:Name keeps the later source's "site". App:Port
        // exists only in the inserted source, so reading 5000 shows the configuration picked the
        // new source up.
        BlazorIConfigurationBuilderExtensions.Insert(configuration, 0, settings);

        Assert.Equal("site", configuration["App:Name"]);
        Assert.Equal("5000", configuration["App:Port"]);
        Assert.Same(settings, ((IConfigurationBuilder)configuration).Sources[0]);
    }
}
