namespace Platform;

/// <summary>
/// An item ordered by OrderByRequirements: after the items it names in Requirements.
/// </summary>
public interface IDependentObject
{
    bool IsEnabled { get; }

    int Position { get; }

    string Name { get; }

    string[] Requirements { get; }
}
