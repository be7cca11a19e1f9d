/*
 * Detached is the zero default for any unset state value.
 */
namespace Platform.Blazor.ChangeTracker;

public enum ChangeTrackerEntryState
{
    Detached, Unchanched, Added, Deleted, Modified
}
