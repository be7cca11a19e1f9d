using System;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Options;

namespace Platform.EntityFramework;

/// <summary>
/// This is shared only within the library.
/// </summary>
internal interface IPlatformDbContext {
    /// <summary>
    ///     This PlatformOptions property is used to ensure that during dependency injection all expensive options computations
    ///     will happen only once, during the DbContext construction phase.
    /// </summary>
    DbOptions PlatformOptions { get; }

    /// <summary>
    ///     Finds if current database has migration matching specified data range
    /// </summary>
    /// <param name="minimum"> Minimum source control date to check </param>
    /// <param name="maximum"> Maximum source control date to check </param>
    /// <returns> Returns true if any migration is found in the database at the specified timeframe, otherwise returns false </returns>
    bool HasMigration(DateTime minimum, DateTime? maximum = null);

    /// <summary>
    ///     Finds if current database has migration matching specified data range
    /// </summary>
    /// <param name="minimum">
    ///     Minimum source control date to check, <see cref="DateTime.ParseExact(string, string, IFormatProvider)" /> when
    ///     parsed with format yyyyMMddHHmmss
    /// </param>
    /// <param name="maximum">
    ///     Maximum source control date to check, <see cref="DateTime.ParseExact(string, string, IFormatProvider)" /> when
    ///     parsed with format yyyyMMddHHmmss
    /// </param>
    /// <returns> Returns true if any migration is found in the database at the specified timeframe, otherwise returns false </returns>
    bool HasMigration(string minimum, string maximum = null);
}
