/*
 * Checks the database configuration source without a database, driving reloads through
 * DatabaseConfigurationChangeNotifications, which every live provider of the process picks up.
 * Build layers an in-memory section with the log folder and the table name, then adds the database
 * source that reads them. A test can therefore give an empty table name to read nothing, or an
 * invalid one to make the load fail. RaiseReload with items replaces the provider's data and fires
 * its reload token. RaiseReload without items asks the provider to load from its table: an empty
 * table name leaves the data as it was, and a failing load is logged and also leaves it.
 */
using Microsoft.Extensions.Configuration;
using Platform.Configuration.DatabaseConfiguration;

namespace Modules.Tests;

/// <summary>
/// The database configuration source without SQL Server: its notifier reaches every live provider
/// of the process, so these run one after another and dispose their providers.
/// </summary>
public class DatabaseConfigurationTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own log folder and its own error
    /// log.
    /// </summary>
    private readonly string LogPath = Path.Combine(Path.GetTempPath(), "modules-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The failure test reads this file; the first test asserts that it never appears.
    /// </summary>
    private string ErrorLog => Path.Combine(LogPath, "LoggingErrors.log");

    public void Dispose()
    {
        if (Directory.Exists(LogPath)) Directory.Delete(LogPath, true);
    }

    private ConfigurationRoot Build(string table, string? connectionString = null)
    {
        var settings = new Dictionary<string, string?>
        {
            ["Logging:Path"] = LogPath,
            ["Database:ConfigurationTable"] = table,
        };
        if (connectionString != null) settings["Database:ConnectionString"] = connectionString;
        // The cast exposes ConfigurationRoot, whose Dispose the tests reach through using.
        return (ConfigurationRoot)new ConfigurationBuilder().AddInMemoryCollection(settings).AddDatabaseConfiguration().Build();
    }

    [Fact]
    public void RaiseReload_WithItems_ReplacesTheDataAndFiresTheChangeToken_AndAnEmptyTableNameReadsNothing()
    {
        using var configuration = Build("");
        var notifications = new DatabaseConfigurationChangeNotifications();
        var changes = 0;
        // OnChange subscribes again through GetReloadToken after each firing, so every reload adds
        // one to changes, not just the first.
        using var registration = Microsoft.Extensions.Primitives.ChangeToken.OnChange(configuration.GetReloadToken, () => changes++);

        notifications.RaiseReload(new Dictionary<string, string> { ["A"] = "1" });
        Assert.Equal("1", configuration["A"]);
        notifications.RaiseReload(new Dictionary<string, string> { ["B"] = "2" });
        notifications.RaiseReload();

        // The second set of items replaced the first instead of merging, and the item-less reload
        // with an empty table name kept B.
        Assert.Null(configuration["A"]);
        Assert.Equal("2", configuration["B"]);
        // Three reloads give three changes: two with items and the item-less one, which fires
        // although it read nothing.
        Assert.Equal(3, changes);
        Assert.False(File.Exists(ErrorLog));
    }

    [Fact]
    public void RaiseReload_WithItems_KeysAreFoundInAnyLetterCase()
    {
        using var configuration = Build("");
        new DatabaseConfigurationChangeNotifications().RaiseReload(new Dictionary<string, string> { ["Mail:Host"] = "1" });

        // Configuration keys compare without regard to letter case, so the lower-case key finds
        // Mail:Host.
        Assert.Equal("1", configuration["mail:host"]);
    }

    [Theory]
    [InlineData("Settings; DROP TABLE Settings", null, "Invalid configuration table name")]
    [InlineData("ConfigurationSettings", "Data Source=localhost,1;Connect Timeout=1;Encrypt=false", "SqlException")]
    public void Load_Failure_IsLoggedNotThrown_AndKeepsTheOldData(string table, string? connectionString, string expected)
    {
        using var configuration = Build(table, connectionString);
        var notifications = new DatabaseConfigurationChangeNotifications();

        notifications.RaiseReload(new Dictionary<string, string> { ["A"] = "1" });
        notifications.RaiseReload();

        Assert.Equal("1", configuration["A"]);
        var lines = File.ReadAllLines(ErrorLog).Where(l => l.Contains("Load of Configuration Database Failed")).ToArray();
        // Two failure lines appear: one from the load when Build ran and one from the item-less
        // reload; the items stay in place.
        Assert.Equal(2, lines.Length);
        Assert.Contains(expected, File.ReadAllText(ErrorLog));
    }
}
