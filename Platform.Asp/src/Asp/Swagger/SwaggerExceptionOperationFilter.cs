/*
 * Adds a documented 500 response to every operation; Responses.Add throws if the operation already
 * has a 500 entry.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Platform.Asp.Swagger {
    public class SwaggerExceptionOperationFilter : IOperationFilter {
        #region implementation
        public void Apply(OpenApiOperation operation, OperationFilterContext context) {
            operation.Responses.Add("500", new OpenApiResponse { Description = "If a server side error occured" });
        }
        #endregion
    }
}
