/*
 * Swagger operation filter that adds a documented 500 response to each operation it is applied to.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Platform.Asp.Swagger;

public class OpenApiExceptionOperationFilter : IOperationFilter
{
	public void Apply(OpenApiOperation operation, OperationFilterContext context)
	{
		operation.Responses.Add(
			"500",
			new OpenApiResponse
			{
				Description = "If a server side error occured"
			}
		);
	}
}
