/*
 * Fills in descriptions for the GetFiles and GetFile operations of LoggingController and leaves
 * every other operation untouched.
 */
using Microsoft.OpenApi.Models;
using Platform.Asp.Controllers;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Platform.Asp.Swagger {
    public class SwaggerLoggingOperationFilter : IOperationFilter {
        #region implementation
        public void Apply(OpenApiOperation operation, OperationFilterContext context) {
            if (context.MethodInfo.DeclaringType != typeof(LoggingController)) { return; }
            if (context.MethodInfo.Name == nameof(LoggingController.GetFiles)) {
                operation.Description = "Gets a list of available log files";
                // Indexing requires that 200 and 404 responses already exist for these actions; a
                // missing entry throws KeyNotFoundException.
                operation.Responses["200"].Description = "Returns the available log files";
                operation.Responses["404"].Description = "If the api was not enabled in the configuration file";
            }
            if (context.MethodInfo.Name == nameof(LoggingController.GetFile)) {
                operation.Description = "Gets the content of a specific log files";
                operation.Responses["200"].Description = "Returns the content of a specific log files";
                operation.Responses["404"].Description = "If the api was not enabled in the configuration file";
            }
        }
        #endregion
    }
}
