/*
 * Wraps one tracked object, exposed through CurrentEntry, together with an initially empty,
 * name-keyed Properties dictionary; ChangeTracker.Attach creates one per attached object.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Platform.Blazor.ChangeTracker;

public class ChangeTrackerEntry
{
    public Dictionary<string, object> Properties { get; } = new();
    Dictionary<PropertyInfo,object> CurrentValues;
    Dictionary<PropertyInfo, object> OriginalValues;

    public ChangeTrackerEntry(object entity)
    {
        CurrentEntry = entity;
    }

    public object CurrentEntry { get; set; }
}

class ChangeTrackerEntryValueCollection
{
}
