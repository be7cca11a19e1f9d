/*
 * Lifecycle states of a tracked entry; Detached is the zero default.
 */
namespace Platform.ChangeTracker
{
    public enum EntityEntryState
    {
        Detached = 0,
        Unchanged = 1,
        Added = 2,
        Changed = 3,
        Deleted = 4,
    }
}
