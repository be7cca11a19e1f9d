/*
 * Holds the settings for a database connection: a connection string template with brace
 * placeholders, plus defaults for server, catalog, application name, migration history table, pool
 * sizes and feature flags. Nothing here substitutes the placeholders. GetHostName and
 * GetInstanceName resolve identity values by taking the property if it is non-empty, then an
 * environment variable, and finally a fallback.
 */
namespace Platform.EntityFramework;

public class DatabaseOptions
{
    public string ConnectionString { get; set; } =
        "data source={DataSource};Initial Catalog={CatalogName};Integrated Security=true;MultipleActiveResultSets=True;Min Pool Size={MinConnectionPoolSize};Max Pool Size={MaxConnectionPoolSize};Pooling={Pooling};Application Name={ApplicationName}";

    public string DataSource { get; set; } = ".";
    public string CatalogName { get; set; } = "{ServiceName}_{HostName}_{InstanceName}";
    public string ApplicationName { get; set; } = "{ServiceName}_{HostName}_{InstanceName}";
    public string MigrationHistoryTable { get; set; } = "_{ServiceName}_Migrations";
    public string? ServiceName { get; set; }
    public string? HostName { get; set; }
    public string? InstanceName { get; set; }
    public int MinConnectionPoolSize { get; set; } = 0;
    public int MaxConnectionPoolSize { get; set; } = 100;
    public bool Pooling { get; set; } = true;
    public bool EnableGeography { get; set; } = false;
    public bool EnableSensitiveDataLogging { get; set; } = false;

    public string? GetHostName()
    {
        if (!string.IsNullOrEmpty(HostName)) return HostName;

        var localHostName = Environment.GetEnvironmentVariable("LocalHostName");
        // An empty HostName and an empty LocalHostName variable both fall through to the machine
        // name, so this never returns an empty value.
        return !string.IsNullOrEmpty(localHostName) ? localHostName : Environment.MachineName;
    }

    public string? GetInstanceName()
    {
        if (!string.IsNullOrEmpty(InstanceName)) return InstanceName;

        var localInstanceName = Environment.GetEnvironmentVariable("LocalInstanceName");
        // Unlike GetHostName, there is no machine-level fallback, so with nothing set this returns
        // null.
        return !string.IsNullOrEmpty(localInstanceName) ? localInstanceName : null;
    }
}
