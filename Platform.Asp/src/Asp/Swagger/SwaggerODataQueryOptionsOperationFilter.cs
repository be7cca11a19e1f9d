/*
 * Documents OData query options for actions that carry EnableQueryAttribute themselves or through
 * their controller. It removes the generated parameter describing an ODataQueryOptions or
 * ODataQueryOptions<T> argument. It then adds the $select, $expand, $filter, $orderby, $skip and
 * $top query parameters in its place.
 */
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Linq;

namespace Platform.Asp.Swagger {
    public class SwaggerODataQueryOptionsOperationFilter : IOperationFilter {
        #region implementation
        public void Apply(OpenApiOperation operation, OperationFilterContext context) {
            // Attributes from the method and its declaring type are combined, so EnableQuery at
            // either level triggers the filter.
            if (context.MethodInfo.GetCustomAttributes(true).Union(context.MethodInfo.DeclaringType.GetCustomAttributes(true)).OfType<EnableQueryAttribute>().FirstOrDefault() == null) { return; }
            // Matches the non-generic ODataQueryOptions or any closed ODataQueryOptions<T>;
            // IsGenericType is checked before asking for the generic type definition.
            var options = context.MethodInfo.GetParameters().FirstOrDefault(p =>
                p.ParameterType == typeof(ODataQueryOptions) ||
                (p.ParameterType?.IsGenericType ?? false) && p.ParameterType?.GetGenericTypeDefinition() == typeof(ODataQueryOptions<>)
            );
            // If the action has no query-options argument, options?.Name is null, so only a
            // parameter without a name could match and be removed.
            var remove = operation.Parameters.FirstOrDefault(p => p.Name == options?.Name);
            if (remove != null) { operation.Parameters.Remove(remove); }
            // All six parameters are optional and are appended even when no query-options argument
            // was found or removed; $skip and $top are typed as integers, the rest as strings.
            operation.Parameters.Add(new OpenApiParameter {
                Name = "$select",
                In = ParameterLocation.Query,
                Description = "Selects which properties to include in the response",
                Schema = new OpenApiSchema { Type = "string" },
                Required = false
            });
            operation.Parameters.Add(new OpenApiParameter {
                Name = "$expand",
                In = ParameterLocation.Query,
                Description = "Expands related entities inline",
                Schema = new OpenApiSchema { Type = "string" },
                Required = false
            });
            operation.Parameters.Add(new OpenApiParameter {
                Name = "$filter",
                In = ParameterLocation.Query,
                Description = "Filters the results, based on a Boolean condition",
                Schema = new OpenApiSchema { Type = "string" },
                Required = false
            });
            operation.Parameters.Add(new OpenApiParameter {
                Name = "$orderby",
                In = ParameterLocation.Query,
                Description = "Orders the results",
                Schema = new OpenApiSchema { Type = "string" },
                Required = false
            });
            operation.Parameters.Add(new OpenApiParameter {
                Name = "$skip",
                In = ParameterLocation.Query,
                Description = "Skips a number of items from the top",
                Schema = new OpenApiSchema { Type = "integer" },
                Required = false
            });
            operation.Parameters.Add(new OpenApiParameter {
                Name = "$top",
                In = ParameterLocation.Query,
                Description = "Takes a maximum number of items from the top",
                Schema = new OpenApiSchema { Type = "integer" },
                Required = false
            });
        }
        #endregion
    }
}
