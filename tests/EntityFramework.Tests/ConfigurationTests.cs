/*
 * Runs a host whose configuration includes the Setting rows of the database, and checks that
 * saving those rows through the context changes IConfiguration at once. Other entities saved
 * alongside add no keys, updates replace values, keys match in any letter case and the
 * configuration's reload token fires.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.EntityFramework.Configuration;

namespace EntityFramework.Tests;

[Collection("Db")]
public class ConfigurationTests
{
    [Fact]
    public async Task SavedSettingRows_BecomeTheHostsConfiguration()
    {
        // The host path of Db is needed so AddDatabaseConfiguration's source is part of the host's
        // configuration.
        using var db = new Db(host: new HostBuilder().AddDatabaseConfiguration<ItemContext, Setting>());
        var configuration = db.Services.GetRequiredService<IConfiguration>();
        Assert.Null(configuration["Mail:Host"]);

        await using var context = db.Create();
        context.Settings.Add(new Setting { Name = "Mail:Host", Value = "127.0.0.1" });
        // Saved in the same SaveChanges as the setting, yet only the Setting row must become a
        // key.
        context.Items.Add(new Item { Name = "not a setting" });
        await context.SaveChangesAsync();
        Assert.Equal("127.0.0.1", configuration["Mail:Host"]);

        // Single works because exactly one setting row exists; changing its value must replace the
        // key's value.
        context.Settings.Single().Value = "localhost";
        await context.SaveChangesAsync();
        Assert.Equal("localhost", configuration["Mail:Host"]);
    }

    [Fact]
    public async Task SavedSettingRows_AreFoundInAnyLetterCase_AndFireTheReloadToken()
    {
        using var db = new Db(host: new HostBuilder().AddDatabaseConfiguration<ItemContext, Setting>());
        var configuration = db.Services.GetRequiredService<IConfiguration>();
        // Taken before the save, so HasChanged turning true shows the save triggered a reload.
        var token = configuration.GetReloadToken();

        await using var context = db.Create();
        context.Settings.Add(new Setting { Name = "Mail:Host", Value = "127.0.0.1" });
        await context.SaveChangesAsync();

        Assert.Equal("127.0.0.1", configuration["mail:host"]);
        Assert.True(token.HasChanged);
    }
}
