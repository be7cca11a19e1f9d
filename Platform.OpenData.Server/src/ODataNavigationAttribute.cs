using System;

namespace Platform.OpenData.Server;

/// <summary>
/// Controls whether and under what name a navigation member is exposed.
/// </summary>
public class ODataNavigationAttribute : Attribute
{
    /// <summary>
    /// Defines if an endpoint will be configured for this method.
    /// </summary>

    public ODataNavigationAttribute()
    {
        // Enabled with no explicit name, so the member's own name is used.
        Enable = true;
        Name = null;
    }

    /// <summary>
    /// Defines if an endpoint will be configured for this method.
    /// </summary>
    public ODataNavigationAttribute(bool enable)
    {
        // Only toggles exposure; Name stays null.
        Enable = enable;
    }

    /// <summary>
    /// Name of the endpoint.
    /// </summary>
    public ODataNavigationAttribute(string name)
    {
        // Supplying a name also enables the navigation.
        Enable = true;
        Name = name;
    }

    /// <summary>
    /// Defines if the endpoint will be configured.
    /// </summary>
    public bool Enable { get; }

    /// <summary>
    /// Name of the endpoint.
    /// </summary>
    public string Name { get; }
}
