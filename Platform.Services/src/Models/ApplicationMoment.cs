namespace Platform.Models;

/// <summary>
/// A clock reading paired with the monotonic time elapsed since the application started.
/// </summary>
public record ApplicationMoment(DateTimeOffset DateTime, TimeSpan Elapsed);
