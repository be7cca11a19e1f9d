namespace Platform.Hosting
{
    /// <summary>
    /// The PlatformOptions
    /// </summary>
    public class PlatformOptions
    {
        /// <summary>
        /// Gets or sets the FilePath
        /// </summary>
        public string? FilePath { get; set; }

        /// <summary>
        /// Gets or sets the FileName
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Gets or sets the Version
        /// </summary>
        public string? Version { get; set; }

        /// <summary>
        /// Gets or sets the EnvironmentName
        /// </summary>
        public string? EnvironmentName { get; set; }

        /// <summary>
        /// Gets or sets the ComputerName
        /// </summary>
        public string? ComputerName { get; set; }

        /// <summary>
        /// Gets or sets the LocalDataPath
        /// </summary>
        public string? LocalDataPath { get; set; }

        /// <summary>
        /// Gets or sets the SharedDataPath
        /// </summary>
        public string? SharedDataPath { get; set; }

        /// <summary>
        /// Gets or sets the PersonalDocuments
        /// </summary>
        public string? PersonalDocuments { get; set; }

        /// <summary>
        /// Gets or sets the CommonDocuments
        /// </summary>
        public string? CommonDocuments { get; set; }

        /// <summary>
        /// Gets or sets the ApplicationName
        /// </summary>
        public string? ApplicationName { get; set; }

        /// <summary>
        /// Gets or sets the CompanyName
        /// </summary>
        public string? CompanyName { get; set; }

        /// <summary>
        /// Gets or sets the ProductName
        /// </summary>
        public string? ProductName { get; set; }

        /// <summary>
        /// Gets or sets the OSServiceDescription
        /// </summary>
        public string? OSServiceDescription { get; set; }

        /// <summary>
        /// Gets or sets the OSServiceDisplayName
        /// </summary>
        public string? OSServiceDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the OSServiceName
        /// </summary>
        public string? OSServiceName { get; set; }

        /// <summary>
        /// Gets or sets the OSPlatform.
        /// </summary>
        public string? OSPlatform { get; set; }

        /// <summary>
        /// Gets or sets the ApplicationExecutable
        /// </summary>
        public string? ApplicationExecutable { get; set; }

        /// <summary>
        /// Gets or sets the ApplicationDirectory
        /// </summary>
        public string? ApplicationDirectory { get; set; }

        /// <summary>
        /// Gets or sets the StartupDirectory
        /// </summary>
        public string? StartupDirectory { get; set; }

        /// <summary>
        /// Gets or sets the ContentDirectory
        /// </summary>
        public string? ContentDirectory { get; set; }

        /// <summary>
        /// Gets or sets the IsService
        /// </summary>
        public bool IsService { get; set; }

        /// <summary>
        /// Gets or sets the ServiceName
        /// </summary>
        public string? ServiceName { get; set; }

        /// <summary>
        /// Gets or sets the HostName.
        /// </summary>
        public string? HostName { get; set; }

        /// <summary>
        /// Gets or sets the InstanceName.
        /// </summary>
        public string? InstanceName { get; set; }

        /// <summary>
        /// If true then process will be terminated when all background tasks complete.
        /// </summary>
        public bool? ExitWhenBackgroundTasksComplete { get; set; }

        /// <summary>
        /// If true then process will fail with error code if background task fails.
        /// </summary>
        public bool? ExitWhenBackgroundTaskFailed { get; set; }

        /// <summary>
        /// Combines ServiceName, HostName and InstanceName into one path through HostPath.Join; any
        /// of the three may be null, so the result depends on how HostPath.Join treats missing
        /// segments.
        /// </summary>
        public string? FullHostName => HostPath.Join(ServiceName, HostName, InstanceName);
    }
}
