namespace Platform.OpenData.Server;

using Microsoft.AspNetCore.OData.Routing.Conventions;

/// <summary>
/// ASP.NET OData Framework does not give priority and easy configuration of the controllers and methods
/// 
/// This is a Convention that defines the Controllers and where they should appear.
/// </summary>
public class ODataConvention : IODataControllerActionConvention
{
    /// <summary>
    /// Priority of this convention.
    /// </summary>
    public int Order => -100;

    /// <summary>
    /// Checks convention for a Controller method.
    /// </summary>
    public bool AppliesToAction(ODataControllerActionContext context)
    {
        // Applies to every action, but it only ever runs when AppliesToController allows it.
        return true;
    }

    /// <summary>
    /// Checks convention for a Controller.
    /// </summary>
    public bool AppliesToController(ODataControllerActionContext context)
    {
        // Returning false makes this convention apply to no controller, so its negative Order has
        // no effect yet.
        return false;
    }
}
