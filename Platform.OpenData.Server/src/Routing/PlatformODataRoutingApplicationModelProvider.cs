using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Extensions;
using Microsoft.AspNetCore.OData.Routing.Template;
using Microsoft.Extensions.Options;

namespace Platform.OpenData.Server.Routing;

/// <summary>
/// Routes the actions of context-wide controllers (OpenDataDbContextControllerBase, not the entity ones) that take an
/// "entityset" parameter under every OData route component: Get/Post at "{prefix}/{entityset}", and
/// Get/Put/Patch/Delete with a "key" parameter at "{prefix}/{entityset}/{key}". The action's name starts with its
/// HTTP method.
/// </summary>
internal class PlatformODataRoutingApplicationModelProvider(IOptions<ODataOptions> options) : IApplicationModelProvider
{
    private static readonly string[] Methods = ["Get", "Post", "Put", "Patch", "Delete"];

    /// <summary>
    /// After OData's own routing provider (Order 100).
    /// </summary>
    public int Order => 110;

    public void OnProvidersExecuting(ApplicationModelProviderContext context)
    {
    }

    public void OnProvidersExecuted(ApplicationModelProviderContext context)
    {
        foreach (var controller in context.Result.Controllers.Where(c => IsContextController(c.ControllerType)))
        {
            foreach (var action in controller.Actions.Where(a => a.Parameters.Any(p => p.ParameterName == "entityset")))
            {
                var method = Methods.FirstOrDefault(m => action.ActionName.StartsWith(m, StringComparison.Ordinal));
                var hasKey = action.Parameters.Any(p => p.ParameterName == "key");
                if (method == null || (hasKey ? method == "Post" : method is "Put" or "Patch" or "Delete"))
                    continue;

                ODataSegmentTemplate[] segments = hasKey
                    ? [new PlatformODataEntitySetTemplateSegment(), new PlatformODataEntitySetWithKeyTemplateSegment()]
                    : [new PlatformODataEntitySetTemplateSegment()];
                foreach (var (prefix, component) in options.Value.RouteComponents)
                    action.AddSelector(method.ToUpperInvariant(), prefix, component.EdmModel, new ODataPathTemplate(segments), options.Value.RouteOptions);
            }
        }
    }

    private static bool IsContextController(Type type)
    {
        var isContext = false;
        for (var t = type; t != null; t = t.BaseType)
        {
            if (!t.IsGenericType)
                continue;
            var definition = t.GetGenericTypeDefinition();
            if (definition == typeof(OpenDataDbEntityControllerBase<,>))
                return false;
            isContext |= definition == typeof(OpenDataDbContextControllerBase<>);
        }
        return isContext;
    }
}
