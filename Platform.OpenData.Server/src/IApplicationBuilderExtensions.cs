namespace Platform.OpenData.Server;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Platform.Edm;
using Platform.OpenData.Server;
using System.Linq;

/// <summary>
/// Extension methods for <see cref="IApplicationBuilder"/>
/// </summary>
public static class IApplicationBuilderExtensions
{
    /// <summary>
    /// Used if the Open Data API is configured to use Swagger UI   
    /// </summary>
    public static IApplicationBuilder UseSwaggerOpenData(this IApplicationBuilder app)
    {
        // DisplayOrder sets the order in which models are registered; each model adds one endpoint
        // to the Swagger UI document list.
        app.UseSwaggerUI(c =>
        {
            foreach (var model in app.ApplicationServices.GetServices<IEdmServerModelService>().OrderBy(m => m.DisplayOrder))
            {
                // Relies on the OData OpenAPI route "/odata/{Route}/$openapi" existing for each
                // model's route prefix.
                c.SwaggerEndpoint($"/odata/{model.Route}/$openapi", model.Name);
            }
        });

        return app;
    }
}
