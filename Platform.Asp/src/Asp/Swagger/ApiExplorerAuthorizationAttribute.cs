/*
 * Marks a controller or action with a security scheme name (default "oauth2") and comma-separated
 * roles, which SwaggerAuthorizeOperationFilter reads into the OpenAPI security requirement.
 */
using System;

namespace Platform.Asp.Swagger {
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiExplorerAuthorizationAttribute : Attribute {
        public ApiExplorerAuthorizationAttribute() { }
        public ApiExplorerAuthorizationAttribute(string scopes) { Scopes = scopes; }
        public string Name { get; set; } = "oauth2";
        public string Scopes { get; set; }
        public string Roles { get; set; }
    }
}
