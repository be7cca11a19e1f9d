using System;

namespace Platform.OpenData.Server;

/// <summary>
/// Marks an entity for publication; each constructor sets one aspect and leaves the rest at their
/// defaults.
/// </summary>
public class ODataEntityAttribute : Attribute
{
    /// <summary>
    /// Default configuration
    /// </summary>
    public ODataEntityAttribute()
    {
        Enable = true;
        Name = null;
    }

    /// <summary>
    /// Configures if the entity will be added to the API
    /// </summary>
    public ODataEntityAttribute(bool enable)
    {
        // Name stays null, so the entity keeps its type name.
        Enable = enable;
    }

    /// <summary>
    /// Defines the name of the entity to be used.
    /// </summary>
    public ODataEntityAttribute(string name)
    {
        Enable = true;
        Name = name;
    }

    /// <summary>
    ///  Defines the type of the entity. Should not be used if the entity is defined by the Controller declaration.
    /// </summary>
    public ODataEntityAttribute(Type entityType)
    {
        // Enable is set, as in the name constructor, so the entity is turned on.
        Enable = true;
        EntityType = entityType;
    }

    /// <summary>
    /// Configures if the entity will be added to the API
    /// </summary>
    public bool Enable { get; }

    /// <summary>
    /// Defines the name of the entity to be used.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Defines the type of the entity. Should not be used if the entity is defined by the Controller declaration.
    /// </summary>
    public Type EntityType { get; }
}
