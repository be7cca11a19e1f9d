namespace Platform.ServerSentEvents;

/// <summary>
/// Defines the state an entity is in.
/// </summary>
public enum EntityChangeState
{ 
    /// <summary>
    /// The entity was deleted.
    /// </summary>
    Deleted = 2,

    /// <summary>
    /// The entity was modified.
    /// </summary>
    Modified = 3,
    
    /// <summary>
    /// The entity was added.
    /// </summary>
    Added = 4
}
