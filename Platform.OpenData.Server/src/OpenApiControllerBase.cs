/*
 * Serves an OpenAPI description of one OData service chosen by route. GetOpenApiDocument finds the
 * model service whose Route matches and converts its EDM model with settings rooted at the request
 * URL cut before "/$openapi". It then replaces the document description with Markdown links and
 * yUML class-diagram image URLs built from the model. Next it merges operation tags by their first
 * dotted segment. Last, it serializes the result as JSON or YAML, in OpenAPI 3.0 or 2.0, according
 * to the "$format" query parameter. Every step reads the current Request, so these methods only
 * work while a request is being handled.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.OData.Edm;
using Microsoft.OpenApi;
using Microsoft.OpenApi.Extensions;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.OData;
using Platform.Uri;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;

namespace Platform.OpenData.Server
{
    public abstract class OpenApiControllerBase : ControllerBase
    {
        public OpenApiControllerBase(EndpointDataSource dataSource, IEnumerable<Edm.IEdmServerModelService> edmServices)
        {
            this.EdmServices = edmServices;
            this.DataSource = dataSource;
        }

        protected readonly EndpointDataSource DataSource;
        /// <summary>
        /// One entry per served model; GetOpenApiDocument needs exactly one of them to have the
        /// requested Route.
        /// </summary>
        protected readonly IEnumerable<Edm.IEdmServerModelService> EdmServices;

        /// <summary>
        /// yUML style suffixes appended inside a class box, so "[Orders{bg:plum}]" draws the class
        /// Orders with that background.
        /// </summary>
        private const string EntitySetColor = "{bg:plum}";
        private const string EntityTypeColor = "{bg:cornflowerblue}";
        private const string ComplexTypeColor = "{bg:whitesmoke}";
        private const string SingletonColor = "{bg:lawngreen}";

        private const string ActionColor = "{bg:crimson}";

        private const string FunctionColor = "{bg:darkorange}";

        private const string OpenDiamond = "<>";
        private const string ClosedDiamond = "++";

        /// <summary>
        /// Edge tokens are concatenated in CreateDiagram; for example, "^" + "-" + "&gt;" gives
        /// "^-&gt;", an edge with an arrowhead at each end.
        /// </summary>
        private const string OpenArrow = "^";
        private const string ClosedArrow = ">";
        private const string SolidLine = "-";
        private const string DashedLine = "-.-";

        /// <summary>
        /// Single throws if no service, or more than one, has this route.
        /// </summary>
        protected ContentResult GetOpenApiDocument(string route)
        {
            var service = this.EdmServices.Single(s => s.Route == route);
            var edmModel = service.Model;
            var settings = new OpenApiConvertSettings()
            {
                Version = service.Version,
                ServiceRoot = new System.Uri(BuildAbsolutePath()),
                EnableKeyAsSegment = true,
                EnableUnqualifiedCall = true,
                EnableOperationId = true,
                EnableOperationImportPath = true,
                EnableOperationPath = true,
                EnableUriEscapeFunctionCall = true,
                EnablePagination = true,
                ShowLinks = true,
                TopExample = 100,
                EnableNavigationPropertyPath = true,
            };

            var apiDocument = edmModel.ConvertToOpenApi(settings);
            // Overwrites whatever description the converter produced with the links-and-diagram
            // text.
            apiDocument.Info.Description = this.CreateDescription(service, settings.ServiceRoot.ToString());

            this.RegroupOperations(apiDocument);

            return this.CreateContent(apiDocument);
        }

        /// <summary>
        /// For each operation, the first tag is reduced to its prefix before the first dot, and all
        /// document tags sharing that prefix are merged. For example, tags "Orders" and
        /// "Orders.Items" sort as "Orders", "Orders.Items". "Orders" becomes the master tag and
        /// keeps the name "Orders", "Orders.Items" is removed from the document, and the operation
        /// is retagged with the master only. Because the master is renamed in place, later
        /// operations with the same prefix find it again as their group.
        /// </summary>
        private void RegroupOperations(OpenApiDocument apiDocument)
        {
            foreach (var path in apiDocument.Paths.ToList())
            {
                foreach (var operation in path.Value.Operations.ToList())
                {
                    // Only the first tag is considered; operations with no tags are left
                    // unchanged.
                    var tag = operation.Value.Tags.FirstOrDefault()?.Name;
                    if (tag != null)
                    {
                        var wantedGroup = tag.Split('.').First();
                        // Document tags are grouped afresh for every operation, so merges made for
                        // earlier operations are already visible here.
                        var group = apiDocument.Tags.GroupBy(x => x.Name.Split('.').First()).Where(g => g.Key == wantedGroup).Select(g => new { Tags = g.OrderBy(t => t.Name), Key = g.Key }).FirstOrDefault();
                        if (group != null)
                        {
                            var masterTag = group.Tags.FirstOrDefault();
                            if (masterTag != null)
                            {
                                masterTag.Name = wantedGroup;
                                foreach (var tagToRemove in group.Tags.Skip(1))
                                {
                                    apiDocument.Tags.Remove(tagToRemove);
                                }
                                operation.Value.Tags.Clear();
                                operation.Value.Tags.Add(masterTag);
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Builds a Markdown bullet list of service links followed by two image links: the model
        /// diagram and a fixed colour legend.
        /// </summary>
        private string CreateDescription(Edm.IEdmServerModelService service, string root)
        {
            var edmModel = service.Model;

            // The whole yUML diagram text from CreateDiagram becomes one path segment after the
            // class-diagram base.
            NetUri uri = "https://yuml.me/diagram/scruffy/class/";
            uri.Path.Add((NetUriPathSegment)this.CreateDiagram(edmModel));

            NetUri legendUri = "https://yuml.me/diagram/";
            // The style segment comes before "class", giving a top-to-bottom, scaled-down legend.
            legendUri.Path.Add("plain;dir:TB;scale:60");
            legendUri.Path.Add("class");
            legendUri.Path.Add((NetUriPathSegment)this.CreateLegend());

            // This is the application base (scheme, host, PathBase) without the request path,
            // unlike root, which is the service root.
            string absoluteUri = Microsoft.AspNetCore.Http.Extensions.UriHelper.BuildAbsolute(this.Request.Scheme, this.Request.Host, this.Request.PathBase);

            var content = new StringBuilder();
            content.Append($"- is located at [{root}]({root})\n");
            content.Append($"- has Open Api metadata at [{root}/$openapi]({root}/$openapi)\n");
            content.Append($"- has Open Data metadata at [{root}/$metadata]({root}/$metadata)\n");
            content.Append($"- has Open Data documentation at [https://www.odata.org/](https://www.odata.org/)\n");
            content.Append($"- supports odata batch updates\n");
            content.Append('\n');
            content.Append($"- Web Application at [{absoluteUri}]({absoluteUri})\n");
            content.Append('\n');
            content.Append($"## Entity Data Model {edmModel.EntityContainer.Name}\n");
            content.Append($"![ER Diagram]({uri})\n\n");
            content.Append("## Legend\n");
            content.Append($"![ER Diagram]({legendUri})\n\n");
            return content.ToString();
        }

        /// <summary>
        /// Produces comma-separated yUML class-diagram clauses: one per entity set, its bound
        /// actions and functions, collection navigations between entity types, and operation
        /// imports.
        /// </summary>
        private string CreateDiagram(IEdmModel edmModel)
        {
            var diagramItems = new List<string>();

            foreach (IEdmEntitySet set in edmModel.EntityContainer.EntitySets())
            {
                var type = this.GetTypeFromSet(set);
                if (type != null)
                {
                    // Add entity set
                    if (set.Name == "Sensors")
                    {
                        diagramItems.Add($"[{set.Name}{EntitySetColor}]");
                    }
                    else
                    {
                        // For example, set "Orders" of type "Order" yields
                        // "[Orders{bg:plum}]->[Order{bg:cornflowerblue}]".
                        diagramItems.Add($"[{set.Name}{EntitySetColor}]{SolidLine}{ClosedArrow}[{type.Name}{EntityTypeColor}]");
                    }

                    // set.Type is the collection type, so this finds operations bound to the
                    // collection rather than to single entities.
                    foreach (IEdmOperation operation in edmModel.FindBoundOperations(set.Type))
                    {
                        if (operation.IsAction())
                        {
                            diagramItems.Add($"[{set.Name}{EntitySetColor}]{SolidLine}[{operation.Name}(){ActionColor}]");
                        }
                        if (operation.IsFunction())
                        {
                            diagramItems.Add($"[{set.Name}{EntitySetColor}]{SolidLine}[{operation.Name}(){FunctionColor}]");
                        }
                    }
                }
            }

            // Add navigation properties
            foreach (var navigation in edmModel.EntityContainer.EntitySets()
                .Select(s => this.GetTypeFromSet(s))
                .Where(t => t != null)
                .SelectMany(t => t.NavigationProperties()))
            {
                // Only navigations whose target is a collection of entity types produce an edge;
                // single-valued navigations are skipped. A type reached through several entity
                // sets repeats its edges.
                if (navigation.DeclaringType is IEdmEntityType type)
                {
                    var typeName = type.Name;
                    string lineColor = "";

                    string from = OpenArrow;
                    string to = ClosedArrow;
                    if (navigation.Type.Definition is IEdmCollectionType colType && colType.ElementType.Definition is IEdmEntityType eType)
                    {
                        var eTypeName = eType.Name;
                        string eLineColor = "";

                        diagramItems.Add($"[{typeName}{EntityTypeColor}]{from}{lineColor}{SolidLine}{eLineColor}{to}[{eTypeName}{EntityTypeColor}]");
                    }
                }
            }

            // Action imports are listed before function imports. Function boxes get a "()" suffix,
            // action imports do not.
            foreach (var operation in edmModel.EntityContainer.OperationImports().Where(o => o.Operation.IsAction()))
            {
                diagramItems.Add($"[{operation.Name}{ActionColor}]");
            }

            foreach (var operation in edmModel.EntityContainer.OperationImports().Where(o => o.Operation.IsFunction()))
            {
                diagramItems.Add($"[{operation.Name}(){FunctionColor}]");
            }

            return string.Join(",", diagramItems);
        }

        /// <summary>
        /// Returns null unless the set's type is a collection whose element is an entity type
        /// reference, so callers skip such sets.
        /// </summary>
        private IEdmEntityType GetTypeFromSet(IEdmEntitySet set)
        {
            if (!(set.Type is IEdmCollectionType colType))
                return null;

            if (!(colType.ElementType is IEdmEntityTypeReference eTypeRef))
                return null;

            if (!(eTypeRef.Definition is IEdmEntityType type))
                return null;

            return type;
        }

        /// <summary>
        /// Six fixed boxes, one per colour; the Singleton and Complex-Type colours are used only
        /// here.
        /// </summary>
        private string CreateLegend()
        {
            var diagramItems = new List<string>();
            diagramItems.Add($"[Singleton{SingletonColor}]");
            diagramItems.Add($"[Entity-Set{EntitySetColor}]");
            diagramItems.Add($"[Entity-Type{EntityTypeColor}]");
            diagramItems.Add($"[Complex-Type{ComplexTypeColor}]");
            diagramItems.Add($"[Function{FunctionColor}]");
            diagramItems.Add($"[Action{ActionColor}]");

            return string.Join(",", diagramItems);
        }

        private ContentResult CreateContent(OpenApiDocument document)
        {
            var context = Request.HttpContext;
            var (contentType, version) = this.GetContentTypeAndVersion(context);

            // The header is set directly and then passed again to Content, so both report the same
            // type.
            context.Response.Headers["Content-Type"] = contentType;

            string content;
            if (version == OpenApiSpecVersion.OpenApi2_0)
            {
                // JSON only when GetContentTypeAndVersion chose exactly "application/json"; any
                // other value produces YAML.
                content = contentType == "application/json" ?
                    document.SerializeAsJson(OpenApiSpecVersion.OpenApi2_0) : document.SerializeAsYaml(OpenApiSpecVersion.OpenApi2_0);
            }
            else
            {
                content = contentType == "application/json" ?
                    document.SerializeAsJson(OpenApiSpecVersion.OpenApi3_0) : document.SerializeAsYaml(OpenApiSpecVersion.OpenApi3_0);
            }

            return this.Content(content, contentType);
        }

        /// <summary>
        /// Defaults to JSON and OpenAPI 3.0. For example, "$format=application/yaml;version=2.0"
        /// gives YAML 2.0, and "$format=application/xml" gives JSON 3.0. An unparsable value such
        /// as "json" falls through to the default.
        /// </summary>
        private (string, OpenApiSpecVersion) GetContentTypeAndVersion(HttpContext context)
        {
            var version = OpenApiSpecVersion.OpenApi3_0;
            var queryCollection = context.Request.Query;

            string format = null;
            if (queryCollection.ContainsKey("$format"))
            {
                // Only the first "$format" value is used when several are given.
                format = queryCollection["$format"].FirstOrDefault();
            }

            if (format != null && MediaTypeHeaderValue.TryParse(format, out MediaTypeHeaderValue mediaTypeHeader))
            {
                var parameter = mediaTypeHeader.Parameters.FirstOrDefault(p => p.Name == "version");
                // Only the exact parameter value "2.0" selects OpenAPI 2.0; any other value keeps
                // 3.0.
                if (parameter != null && parameter.Value == "2.0")
                {
                    version = OpenApiSpecVersion.OpenApi2_0;
                }

                if (mediaTypeHeader.MediaType == "application/yaml")
                {
                    return ("application/yaml", version);
                }
                else
                {
                    return ("application/json", version);
                }
            }

            return ("application/json", OpenApiSpecVersion.OpenApi3_0);
        }

        private string BuildAbsolutePath()
        {
            var request = this.Request;
            string absoluteUri = Microsoft.AspNetCore.Http.Extensions.UriHelper.BuildAbsolute(request.Scheme, request.Host, request.PathBase, request.Path);
            // The request path must contain "/$openapi". If it does not, pos is -1 and Substring
            // throws ArgumentOutOfRangeException. Cutting happens at the first occurrence.
            var pos = absoluteUri.IndexOf("/$openapi");
            return absoluteUri.Substring(0, pos);
        }
    }
}
