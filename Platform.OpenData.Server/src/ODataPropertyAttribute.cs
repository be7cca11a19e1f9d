using System;

namespace Platform.OpenData.Server;

/// <summary>
/// Controls whether and under what name a property is exposed in the model.
/// </summary>
public class ODataPropertyAttribute : Attribute
{
    /// <summary>
    /// Default configuration
    /// </summary>
    public ODataPropertyAttribute()
    {
        // Enabled by default with a null Name, meaning the member name is kept.
        Enable = true;
        Name = null;
    }

    /// <summary>
    /// Configures if the entity will be added to the API
    /// </summary>
    public ODataPropertyAttribute(bool enable)
    {
        // Name stays null when only enablement is given.
        Enable = enable;
    }

    /// <summary>
    /// Defines the name of the entity to be used.
    /// </summary>
    public ODataPropertyAttribute(string name)
    {
        // A custom name also enables the property.
        Enable = true;
        Name = name;
    }

    /// <summary>
    /// Configures if the property will be added to the API
    /// </summary>
    public bool Enable { get; }

    /// <summary>
    /// Defines the name of the property to be used.
    /// </summary>
    public string Name { get; }
}
