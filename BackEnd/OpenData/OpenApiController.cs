using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Platform.Edm;
using Platform.OpenData.Server;

namespace BackEnd.OpenData;

/// <summary>
/// The OpenAPI document of each OData model at /odata/{route}/$openapi, where UseSwaggerOpenData's Swagger UI reads it.
/// </summary>
public class OpenApiController(EndpointDataSource dataSource, IEnumerable<IEdmServerModelService> edmServices) : OpenApiControllerBase(dataSource, edmServices)
{
    [HttpGet("odata/{route}/$openapi")]
    public ContentResult Get(string route) => GetOpenApiDocument(route);
}
