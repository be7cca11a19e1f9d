namespace Platform;

/// <summary>
/// The l observable extensions.
/// </summary>
public class IObservableExtensions
{
}
