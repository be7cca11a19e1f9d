/*
 * Fills placeholder tokens in DatabaseOptions strings with concrete values. The data source and
 * catalog name are expanded with host, instance and service names first. They are then spliced
 * into the connection string along with the pool settings. The migration table name is expanded
 * the same way.
 */
using System.Diagnostics.CodeAnalysis;

namespace Platform.EntityFramework;

public static class DatabaseOptionsExtensions
{
    [SuppressMessage("ReSharper", "StringLiteralTypo")]
    public static string ExpandConnectionString(this DatabaseOptions options)
    {
        // The data source and catalog name arrive already expanded and trimmed. The connection
        // string itself is not trimmed, so separators around a token that expands to empty stay in
        // place.
        return options.ConnectionString
            .Replace("{DataSource}", options.ExpandDataSource())
            .Replace("{CatalogName}", options.ExpandCatalogName())
            .Replace("{MinConnectionPoolSize}", options.MinConnectionPoolSize.ToString())
            .Replace("{MaxConnectionPoolSize}", options.MaxConnectionPoolSize.ToString())
            .Replace("{Pooling}", options.Pooling ? "true" : "false")
            .Replace("{InstanceName}",options.GetInstanceName())
            .Replace("{HostName}",options.GetHostName())
            .Replace("{ServiceName}",options.ServiceName)
            ;
    }

    public static string ExpandMigrationTable(this DatabaseOptions options)
    {
        // Returns null when no migration table is set, because the null-conditional chain skips
        // every replace and the trim.
        return options.MigrationHistoryTable?
            .Replace("{InstanceName}",options.GetInstanceName())
            .Replace("{HostName}",options.GetHostName())
            .Replace("{ServiceName}",options.ServiceName)
            .TrimEnd(new[] {'_', ':', ' ', ',', ';', '-'});
    }
    
    /// <summary>
    /// A null ServiceName removes its token, and TrimEnd drops separators left at the end:
    /// "Orders_{InstanceName}" with an empty expansion becomes "Orders_" and then "Orders".
    /// </summary>
    public static string ExpandCatalogName(this DatabaseOptions options) =>
        options.CatalogName
            .Replace("{HostName}",options.GetHostName())
            .Replace("{InstanceName}",options.GetInstanceName())
            .Replace("{ServiceName}",options.ServiceName)
            .TrimEnd(new[] {'_', ':', ' ', ',', ';', '-'});

    public static string ExpandDataSource(this DatabaseOptions options) =>
        options.DataSource
            .Replace("{HostName}",options.GetHostName())
            .Replace("{InstanceName}",options.GetInstanceName())
            .Replace("{ServiceName}",options.ServiceName)
            .TrimEnd(new[] {'_', ':', ' ', ',', ';', '-'});
}
