namespace Platform.EntityFramework;

/// <summary>
///     Concurrency processing mode.
/// </summary>
public enum ConcurrencyMode {
    /// <summary>
    ///     Stop processing changes.
    /// </summary>
    Fail,

    /// <summary>
    ///     Skip changes processing.
    /// </summary>
    None,

    /// <summary>
    ///     Retry the whole changes set.
    /// </summary>
    Retry,

    /// <summary>
    ///     Refresh data changed on the database.
    /// </summary>
    DatabaseWins,

    /// <summary>
    ///     Refresh data changed on the database, or delete it if it does not exist at the database.
    /// </summary>
    DeleteWinsThenDatabaseWins,

    /// <summary>
    ///     Apply current changes to the database.
    /// </summary>
    UpdateWins,

    /// <summary>
    ///     Apply current changes to the database, or delete it if it does not exist at the database.
    /// </summary>
    DeleteWinsThenUpdateWins,
}
