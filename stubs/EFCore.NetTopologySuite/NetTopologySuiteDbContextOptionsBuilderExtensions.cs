// Stand-in for the EF Core NetTopologySuite plug-ins (Microsoft.EntityFrameworkCore.SqlServer.NetTopologySuite and
// Microsoft.EntityFrameworkCore.Sqlite.NetTopologySuite), which no served package provides. It keeps the callers'
// UseNetTopologySuite() and refuses spatial mapping when asked for it: geography columns need the real plug-in.
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Microsoft.EntityFrameworkCore;

public static class NetTopologySuiteDbContextOptionsBuilderExtensions
{
    public static SqlServerDbContextOptionsBuilder UseNetTopologySuite(this SqlServerDbContextOptionsBuilder builder) =>
        throw new NotSupportedException("Spatial types need the EF Core NetTopologySuite plug-in for SQL Server, which is not available here.");

    public static SqliteDbContextOptionsBuilder UseNetTopologySuite(this SqliteDbContextOptionsBuilder builder) =>
        throw new NotSupportedException("Spatial types need the EF Core NetTopologySuite plug-in for SQLite, which is not available here.");
}
