namespace Platform.EntityFramework
{
  /// <summary>
  /// Indicates that <see cref="DbContext"/> instance has database synchronization with events storage access.
  /// </summary>
  public interface IDbContextWithSynchronisation
  {
    /// <summary>
    /// Gets the name of service.
    /// </summary>
    string ServiceName { get; }

    /// <summary>
    /// Gets the host name.
    /// </summary>
    string HostName { get; }

    /// <summary>
    /// Gets the name of the instance.
    /// </summary>
    string InstanceName { get; }

    /// <summary>
    /// Gets the full host name.
    /// </summary>
    string HostFullName { get; }

    /// <summary>
    /// Gets or sets a value indicating whether synchronisation context is in use.
    /// </summary>
    bool IsInSynchronisationContext { get; set; }
  }
}
