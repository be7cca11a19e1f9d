/*
 * Wires OData into an ASP.NET Core host: OData formatters that list no media types get
 * application/odata, and a middleware answers requests under the route's $metadata path by
 * serializing the given EDM model as UTF-8 text, passing every other request along.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.Routing;
using Microsoft.Net.Http.Headers;
using Microsoft.OData.Edm;
using Microsoft.OData;
using System.IO;
using System.Linq;
using System.Text;
using System;

namespace Platform.Hosting
{
	/// <summary>
	/// Helper Open Data
	/// </summary>
	public static class HostOpenDataConfiguration
	{
		/// <summary>
		/// Configure Mvc for open data.
		/// </summary>
		public static void AddPlatformODataFormatters(this MvcOptions options)
		{
			// Formatters that already list media types are left untouched.
			foreach (var formatter in options.OutputFormatters.OfType<ODataOutputFormatter>()
					 .Where(f => f.SupportedMediaTypes.Count == 0))
			{
				formatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/odata"));
			}
			foreach (var formatter in options.InputFormatters.OfType<ODataInputFormatter>()
					 .Where(f => f.SupportedMediaTypes.Count == 0))
			{
				formatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/odata"));
			}
		}

		/// <summary>
		/// Configure application to serve open data
		/// </summary>
		/// <param name="app">Application</param>
		/// <param name="route">Route</param>
		/// <param name="edmModel">Edm model</param>
		public static void UsePlatformOData(this IApplicationBuilder app, IEdmModel edmModel, string route = null)
		{
			route = route ?? "odata";
			// Stripping slashes makes "/odata/" and "odata" both give the path "/odata/$metadata".
			route = route.Trim('/');
			app.Use((context, func) =>
			{
				// Segment matching ignores case and also accepts deeper paths such as
				// "/odata/$metadata/x".
				if (context.Request.Path.StartsWithSegments(new PathString("/" + route + "/$metadata"), StringComparison.OrdinalIgnoreCase))
				{
					var memStr = new MemoryStream();
					var memMessage = new InMemoryMessage();
					memMessage.Stream = memStr;
					var memSettings = new ODataMessageWriterSettings();
					// The document is rebuilt from the model on each matching request.
					var memWriter = new ODataMessageWriter((IODataResponseMessage)memMessage, memSettings,edmModel);
					memWriter.WriteMetadataDocument();
					var metaDataXml = Encoding.UTF8.GetString(memStr.ToArray());

					return context.Response.WriteAsync(metaDataXml);
				}
				// Non-metadata requests go on to the next middleware.
				return func();
			});
		}

		/// <summary>
		/// Endpoint routing hook for OData; returns the builder unchanged.
		/// </summary>
		/// <param name="builder">Application routing builder</param>
		/// <param name="edmModel">Edm model</param>
		/// <param name="route">Route</param>
		public static IEndpointRouteBuilder MapPlatformOData(this IEndpointRouteBuilder builder, IEdmModel edmModel, string route=null)
		{
			route = route ?? "odata";
			route = route.Trim('/');
			return builder;
		}

	}
}
