using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Platform.Asp.OpenApi;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class ApiExplorerAuthorizationAttribute : Attribute
{
	/// <summary>
	/// How to authenticate against the API
	/// </summary>
	public string Name { get; set; } = "oauth2";

	/// <summary>
	/// Used when no scopes are given; Name keeps its "oauth2" default.
	/// </summary>
	public ApiExplorerAuthorizationAttribute()
	{
	}

	/// <summary>
	/// The minimal scopes required to access the API. Can can also be attached to the controller to define default values for all members. Can contain multiple scope values when separated by a comma.
	/// </summary>
	/// <param name="scopes">Coma separated list of scopes</param>
	public ApiExplorerAuthorizationAttribute(string scopes)
	{
		Scopes = scopes;
	}

	/// <summary>
	/// Scopes, that are required to access the API. Can contain multiple scope values when separated by a comma.
	/// </summary>
	public string? Scopes { get; set; }

	/// <summary>
	/// Roles, that are required to access the API. Can contain multiple scope values when separated by a comma.
	/// </summary>
	public string? Roles { get; set; }
}

/// <summary>
/// For endpoints carrying [Authorize] on the method or its class, documents 401 and 403 responses
/// and attaches a security requirement.
/// </summary>
public class OpenApiAuthorizeOperationFilter : IOperationFilter
{
	public void Apply(OpenApiOperation operation, OperationFilterContext context)
	{
		// Endpoints with no [Authorize] on either the method or its class get no authorization
		// documentation.
		if (!context.MethodInfo.DeclaringType!.GetCustomAttributes(true).OfType<AuthorizeAttribute>().Any() && 
		    !context.MethodInfo.GetCustomAttributes(true).OfType<AuthorizeAttribute>().Any())
			return;

		operation.Responses.Add(
			"401",
			new OpenApiResponse
			{
				Description = "If not authenticated for this request"
			}
		);
		operation.Responses.Add(
			"403",
			new OpenApiResponse
			{
				Description = "If not authorized for this request"
			}
		);

		var apiExplorerController = context.MethodInfo.DeclaringType?.GetCustomAttributes(true).OfType<ApiExplorerAuthorizationAttribute>().FirstOrDefault();
		var apiExplorerMethod = context.MethodInfo.GetCustomAttributes(true).OfType<ApiExplorerAuthorizationAttribute>().FirstOrDefault();

		// A method-level scheme name overrides the controller's; "oauth2" is the fallback.
		var schemeName = apiExplorerMethod?.Name ?? apiExplorerController?.Name ?? "oauth2";

		// Controller and method roles are merged, trimmed, de-duplicated, with empty entries
		// dropped. For example, "a, b" and "b,c" give [a, b, c].
		var roles = $"{apiExplorerController?.Roles},{apiExplorerMethod?.Roles}"
			.Split(',')
			.Select(s => s.Trim())
			.Where(s => s.Length > 0)
			.Distinct()
			.ToList();

		var apiScheme = new OpenApiSecurityScheme
		{
			Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = schemeName }
		};
		// Replaces any security requirements already set on the operation.
		operation.Security = new List<OpenApiSecurityRequirement>
		{
			new()
			{
				// The merged role list is recorded as the scopes of the requirement; Scopes is
				// never read here.
				[apiScheme] = roles
			}
		};
	}
}
