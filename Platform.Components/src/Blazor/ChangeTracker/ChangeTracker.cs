/*
 * Maps each attached object to its ChangeTrackerEntry; attaching an object twice or detaching one
 * that is not attached throws.
 */
using System.Collections.Generic;

namespace Platform.Blazor.ChangeTracker;

public class ChangeTracker
{
    Dictionary<object, ChangeTrackerEntry> Entries;

    public ChangeTrackerEntry Attach(object entity)
    {
        if (Entries == null) 
            Entries = new();
        if (Entries.TryGetValue(entity, out var entry))
            throw new("Entity is allready attached to change tracker");
        Entries[entity] = entry = new(entity);
        return entry;
    }

    public void Detach(object entity)
    {
        // Before the first Attach, Entries is null, so the result is null rather than true, and
        // this also throws.
        if(Entries?.Remove(entity) != true) 
            throw new("Entity is not attached to change tracker");
    }
}
