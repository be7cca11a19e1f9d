using System;

namespace Platform.OpenData.Server;

/// <summary>
/// Defines a OData action.
/// </summary>
public class ODataActionAttribute : Attribute
{
    /// <param name="bound">Defines that the action is bound</param>
    public ODataActionAttribute(bool bound = false)
    {
        // A bound action is applied to an entity instance rather than to the service root.
        Bound = bound;
    }

    public bool Bound { get; set; }
}
