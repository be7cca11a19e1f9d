using System;

namespace Platform.OpenData.Server;

/// <summary>
/// Defines a OData function.
/// </summary>
public class ODataFunctionAttribute : Attribute
{
    /// <param name="bound">Defines that the function is bound</param>
    public ODataFunctionAttribute(bool bound = false)
    {
        // A bound function is applied to an entity instance rather than the service root.
        Bound = bound;
    }

    public bool Bound { get; set; }
}
