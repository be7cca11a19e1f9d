/*
 * Adds 401 and 403 responses and a security requirement to OpenAPI operations whose action or
 * controller carries AuthorizeAttribute. The scheme name and role list come from
 * ApiExplorerAuthorizationAttribute on the method and on its declaring type.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Linq;

namespace Platform.Asp.Swagger {
    public class SwaggerAuthorizeOperationFilter : IOperationFilter {
        #region implementation
        public void Apply(OpenApiOperation operation, OperationFilterContext context) {
            if (
                !context.MethodInfo.DeclaringType.GetCustomAttributes(true).OfType<AuthorizeAttribute>().Any() &&
                !context.MethodInfo.GetCustomAttributes(true).OfType<AuthorizeAttribute>().Any()
            ) {
                return;
            }
            // Responses.Add throws if the operation already lists a 401 or 403 response.
            operation.Responses.Add("401", new OpenApiResponse { Description = "If not authenticated for this request" });
            operation.Responses.Add("403", new OpenApiResponse { Description = "If not authorized for this request" });

            ApiExplorerAuthorizationAttribute declaringType = context.MethodInfo.DeclaringType.GetCustomAttributes(true).OfType<ApiExplorerAuthorizationAttribute>().FirstOrDefault();
            ApiExplorerAuthorizationAttribute method        = context.MethodInfo        .GetCustomAttributes(true).OfType<ApiExplorerAuthorizationAttribute>().FirstOrDefault();

            // The method-level attribute takes precedence over the class-level one, and "oauth2"
            // applies when neither sets a name.
            string scheme = method?.Name ?? declaringType?.Name ?? "oauth2";

            // Roles from both levels are merged. For example, class "Admin, User" and method
            // "User,Ops" give Admin, User, Ops. A null method value joins as an empty entry, and
            // blank entries are dropped.
            string[] values = string.Join(",", declaringType?.Roles ?? "", method?.Roles)
                .Split(',')
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct()
                .ToArray();

            // The scheme is referenced by id, so a security definition with the same name must be
            // registered in the Swagger options.
            OpenApiSecurityScheme security = new OpenApiSecurityScheme {
                Reference = new OpenApiReference {
                    Type = ReferenceType.SecurityScheme,
                    Id   = scheme
                }
            };
            // Replaces any security requirements already on the operation with this single one.
            operation.Security = new System.Collections.Generic.List<OpenApiSecurityRequirement> {
                new OpenApiSecurityRequirement { [security] = values.ToList() }
            };
        }
        #endregion
    }
}
