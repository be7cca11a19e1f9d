namespace Platform.Logging;

/// <summary>
/// Settings shared by every batch logger, bound from "Logging" (general) and "Logging:&lt;Alias&gt;"
/// (per provider). A null value means not configured, so the provider falls back to the general
/// value or its own default.
/// </summary>
public class PlatformBatchLoggerOptions
{
    /// <summary>
    /// Switches the provider on; not configured means off.
    /// </summary>
    public bool? IsEnabled { get; set; }

    public string? Path { get; set; }

    public int? RetentionInDays { get; set; }

    /// <summary>
    /// Longest exception or details text written with a message, in characters.
    /// </summary>
    public int? MaximumDetailSize { get; set; }
}
