/*
 * Builds logger category names and asks the factory for loggers under them. Every non-generic
 * overload ends in the string-based CreateLogger. The type overloads first turn their types into
 * display names through TypeNameHelper. The string overload then prefixes "Bulk." for bulk loggers
 * and appends a differing instance name in parentheses. The two instance-free generic overloads
 * skip naming and wrap the factory in BulkLogger or GenericLogger.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Platform.Logging;

public static class ILoggerFactoryExtensions
{
    public static ILogger<TCategory> CreateBulkLogger<TCategory>(this ILoggerFactory loggerFactory)
    {
        return new BulkLogger<TCategory>(loggerFactory);
    }

    public static ILogger<TCategory> CreateGenericLogger<TCategory>(this ILoggerFactory loggerFactory)
    {
        return new GenericLogger<TCategory>(loggerFactory);
    }

    public static ILogger CreateBulkLogger(this ILoggerFactory loggerFactory, Type type)
    {
        return loggerFactory.CreateLogger(type, true);
    }

    public static ILogger CreateBulkLogger(this ILoggerFactory loggerFactory, string category)
    {
        return loggerFactory.CreateLogger(category, true);
    }

    /// <summary>
    /// Passes generic as true, so the category type and the instance type both get that
    /// display-name option.
    /// </summary>
    public static ILogger CreateBulkLogger<TCategory>(this ILoggerFactory loggerFactory, Type instanceType)
    {
        return loggerFactory.CreateLogger(typeof(TCategory), true, true, instanceType);
    }

    public static ILogger CreateLogger<TCategory>(this ILoggerFactory loggerFactory, Type instanceType)
    {
        return loggerFactory.CreateLogger(typeof(TCategory), false, true, instanceType);
    }

    public static ILogger CreateLogger<TCategory>(this ILoggerFactory loggerFactory, bool bulk, Type instanceType)
    {
        return loggerFactory.CreateLogger(typeof(TCategory), bulk, true, instanceType);
    }

    public static ILogger CreateLogger(this ILoggerFactory loggerFactory, Type baseType, bool bulk, bool generic = false, Type instanceType = null)
    {
        return loggerFactory.CreateLogger(TypeNameHelper.GetTypeDisplayName(baseType, true, false, generic, '.'), bulk, instanceType != null ? TypeNameHelper.GetTypeDisplayName(instanceType, true, false, generic, '.') : null);
    }

    public static ILogger CreateLogger(this ILoggerFactory loggerFactory, string baseName, bool bulk, string instanceName = null)
    {
        var name = new System.Text.StringBuilder();
        if (bulk)
        {
            name.Append("Bulk.");
        }
        name.Append(baseName);
        // The suffix is skipped when the instance name matches the base name ignoring case. For
        // example, bulk with base "Orders.Service" and instance "Orders.SqlService" gives
        // "Bulk.Orders.Service(Orders.SqlService)", while instance "orders.service" gives just
        // "Bulk.Orders.Service".
        if (instanceName != null && !baseName.Equals(instanceName, System.StringComparison.InvariantCultureIgnoreCase))
        {
            name.Append("(");
            name.Append(instanceName);
            name.Append(")");
        }
        return loggerFactory.CreateLogger(name.ToString());
    }
}
