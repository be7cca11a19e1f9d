using System;

namespace Platform.OpenData.Server;

/// <summary>
/// Defines an endpoint.
/// </summary>
public class ODataEndpointAttribute : Attribute
{
    /// <summary>
    /// Defines if an endpoint will be configured for this method.
    /// </summary>

    public ODataEndpointAttribute()
    {
        // A null Name means the method's own name is kept.
        Enable = true;
        Name = null;
    }

    /// <summary>
    /// Defines if an endpoint will be configured for this method.
    /// </summary>
    public ODataEndpointAttribute(bool enable)
    {
        // Name stays null here, so only enablement is changed.
        Enable = enable;
    }

    /// <summary>
    /// Name of the endpoint.
    /// </summary>
    public ODataEndpointAttribute(string name)
    {
        // Giving a name implies the endpoint is enabled.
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
