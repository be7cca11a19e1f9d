// Stand-in for Microsoft.OpenApi.OData (not served by NuGet), written from this project's callers (Platform.OpenData.Server's
// OpenApiControllerBase): builds an OpenAPI document from an EDM model. Entity sets give list/create paths and
// single-entity get/update/delete paths, navigation properties, bound operations and operation imports their own
// paths; structured and enum types become component schemas; tags are "{EntitySet}" and "{EntitySet}.{Target}".
using Microsoft.OData.Edm;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;

namespace Microsoft.OpenApi.OData;

public static class EdmModelOpenApiExtensions
{
    public static OpenApiDocument ConvertToOpenApi(this IEdmModel model, OpenApiConvertSettings settings)
    {
        var container = model.EntityContainer;
        var document = new OpenApiDocument
        {
            Info = new OpenApiInfo { Title = container?.Name ?? "OData Service", Version = settings.Version.ToString() },
            Servers = { new OpenApiServer { Url = settings.ServiceRoot.ToString().TrimEnd('/') } },
            Paths = new OpenApiPaths(),
            Components = new OpenApiComponents(),
            Tags = new List<OpenApiTag>(),
        };

        foreach (var type in model.SchemaElements.OfType<IEdmSchemaType>())
            document.Components.Schemas[type.FullName()] = CreateTypeSchema(type);

        if (container == null)
            return document;

        // In this stub only entity sets get paths. The library also writes paths for the
        // container's singletons.
        foreach (var set in container.EntitySets())
        {
            var entityType = set.EntityType();
            var tag = AddTag(document, set.Name);
            var keyPath = KeyPath(set.Name, entityType, settings);

            document.Paths[$"/{set.Name}"] = new OpenApiPathItem
            {
                Operations =
                {
                    [OperationType.Get] = Operation(settings, tag, $"{set.Name}.{entityType.Name}.List{entityType.Name}", $"Get entities from {set.Name}",
                                                    QueryParameters(settings), Response("200", CollectionSchema(entityType, settings))),
                    [OperationType.Post] = Operation(settings, tag, $"{set.Name}.{entityType.Name}.Create{entityType.Name}", $"Add new entity to {set.Name}",
                                                     [], Response("201", Reference(entityType)), Body(entityType)),
                },
            };

            var single = new OpenApiPathItem
            {
                Operations =
                {
                    [OperationType.Get] = Operation(settings, tag, $"{set.Name}.{entityType.Name}.Get{entityType.Name}", $"Get entity from {set.Name} by key",
                                                    KeyParameters(entityType), Response("200", Reference(entityType))),
                    [OperationType.Patch] = Operation(settings, tag, $"{set.Name}.{entityType.Name}.Update{entityType.Name}", $"Update entity in {set.Name}",
                                                      KeyParameters(entityType), Response("204", null), Body(entityType)),
                    [OperationType.Delete] = Operation(settings, tag, $"{set.Name}.{entityType.Name}.Delete{entityType.Name}", $"Delete entity from {set.Name}",
                                                       KeyParameters(entityType), Response("204", null)),
                },
            };
            if (settings.ShowLinks)
            {
                foreach (var navigation in entityType.NavigationProperties())
                    single.Operations[OperationType.Get].Responses["200"].Links[navigation.Name] =
                        new OpenApiLink { OperationId = $"{set.Name}.{navigation.Name}.Get{navigation.ToEntityType().Name}" };
            }
            document.Paths[keyPath] = single;

            if (settings.EnableNavigationPropertyPath)
            {
                foreach (var navigation in entityType.NavigationProperties())
                {
                    var target = navigation.ToEntityType();
                    var schema = navigation.Type.IsCollection() ? CollectionSchema(target, settings) : Reference(target);
                    // Navigation properties get only a GET path here. The library also writes $ref
                    // paths and, where the model allows, paths that change the related entities.
                    document.Paths[$"{keyPath}/{navigation.Name}"] = new OpenApiPathItem
                    {
                        Operations =
                        {
                            [OperationType.Get] = Operation(settings, AddTag(document, $"{set.Name}.{target.Name}"), $"{set.Name}.{navigation.Name}.Get{target.Name}",
                                                            $"Get {navigation.Name} from {set.Name}", KeyParameters(entityType), Response("200", schema)),
                        },
                    };
                }
            }

            if (settings.EnableOperationPath)
            {
                foreach (var operation in model.FindBoundOperations(set.Type).Concat(model.FindBoundOperations(entityType)))
                {
                    var onCollection = operation.Parameters.First().Type.IsCollection();
                    var name = settings.EnableUnqualifiedCall ? operation.Name : operation.FullName();
                    var path = $"{(onCollection ? $"/{set.Name}" : keyPath)}/{name}{FunctionParameters(operation, skipBinding: true, settings)}";
                    document.Paths[path] = OperationPath(settings, AddTag(document, $"{set.Name}.{operation.Name}"), $"{set.Name}.{operation.Name}", operation,
                                                         onCollection ? [] : KeyParameters(entityType), skipBinding: true);
                }
            }
        }

        if (settings.EnableOperationImportPath)
        {
            foreach (var import in container.OperationImports())
            {
                document.Paths[$"/{import.Name}{FunctionParameters(import.Operation, skipBinding: false, settings)}"] =
                    OperationPath(settings, AddTag(document, import.Name), import.Name, import.Operation, [], skipBinding: false);
            }
        }

        return document;
    }

    private static OpenApiTag AddTag(OpenApiDocument document, string name)
    {
        var tag = document.Tags.FirstOrDefault(t => t.Name == name);
        if (tag == null)
            document.Tags.Add(tag = new OpenApiTag { Name = name });
        return tag;
    }

    private static string KeyPath(string setName, IEdmEntityType entityType, OpenApiConvertSettings settings)
    {
        var keys = entityType.Key().ToList();
        if (settings.EnableKeyAsSegment)
            return $"/{setName}/" + string.Join("/", keys.Select(k => $"{{{k.Name}}}"));
        return keys.Count == 1
            ? $"/{setName}({{{keys[0].Name}}})"
            : $"/{setName}(" + string.Join(",", keys.Select(k => $"{k.Name}={{{k.Name}}}")) + ")";
    }

    private static string FunctionParameters(IEdmOperation operation, bool skipBinding, OpenApiConvertSettings settings)
    {
        if (!operation.IsFunction())
            return string.Empty;
        var parameters = operation.Parameters.Skip(skipBinding ? 1 : 0)
                                  .Select(p => settings.EnableUriEscapeFunctionCall && p.Type.IsString() ? $"{p.Name}='{{{p.Name}}}'" : $"{p.Name}={{{p.Name}}}");
        return $"({string.Join(",", parameters)})";
    }

    private static OpenApiPathItem OperationPath(OpenApiConvertSettings settings, OpenApiTag tag, string id, IEdmOperation operation, List<OpenApiParameter> parameters, bool skipBinding)
    {
        var operationParameters = operation.Parameters.Skip(skipBinding ? 1 : 0).ToList();
        var response = Response(operation.ReturnType == null ? "204" : "200", operation.ReturnType == null ? null : CreateSchema(operation.ReturnType));
        if (operation.IsFunction())
        {
            parameters.AddRange(operationParameters.Select(p => new OpenApiParameter
            {
                Name = p.Name, In = ParameterLocation.Path, Required = true, Schema = CreateSchema(p.Type),
            }));
            return new OpenApiPathItem { Operations = { [OperationType.Get] = Operation(settings, tag, id, $"Invoke function {operation.Name}", parameters, response) } };
        }

        var body = new OpenApiSchema { Type = "object" };
        foreach (var parameter in operationParameters)
            body.Properties[parameter.Name] = CreateSchema(parameter.Type);
        return new OpenApiPathItem
        {
            Operations =
            {
                [OperationType.Post] = Operation(settings, tag, id, $"Invoke action {operation.Name}", parameters, response,
                                                 new OpenApiRequestBody { Content = { ["application/json"] = new OpenApiMediaType { Schema = body } } }),
            },
        };
    }

    private static OpenApiOperation Operation(OpenApiConvertSettings settings, OpenApiTag tag, string id, string summary, List<OpenApiParameter> parameters,
                                              OpenApiResponses responses, OpenApiRequestBody? body = null)
        => new()
        {
            Summary = summary,
            OperationId = settings.EnableOperationId ? id : null,
            Tags = new List<OpenApiTag> { tag },
            Parameters = parameters,
            Responses = responses,
            RequestBody = body,
        };

    /// <summary>
    /// Here the default answer is an inline description. The library points it at a shared error
    /// response in the components, which has an error schema.
    /// </summary>
    private static OpenApiResponses Response(string status, OpenApiSchema? schema)
    {
        var response = new OpenApiResponse { Description = status == "204" ? "Success" : "Retrieved" };
        if (schema != null)
            response.Content["application/json"] = new OpenApiMediaType { Schema = schema };
        return new OpenApiResponses
        {
            [status] = response,
            ["default"] = new OpenApiResponse { Description = "Error" },
        };
    }

    private static OpenApiRequestBody Body(IEdmEntityType type)
        => new() { Required = true, Content = { ["application/json"] = new OpenApiMediaType { Schema = Reference(type) } } };

    /// <summary>
    /// In this stub the query options are inline on each operation. The library keeps the common
    /// ones, such as $top, $skip, $filter and $count, in components.parameters and references them,
    /// and it also offers $search.
    /// </summary>
    private static List<OpenApiParameter> QueryParameters(OpenApiConvertSettings settings) =>
    [
        new() { Name = "$top", In = ParameterLocation.Query, Schema = new OpenApiSchema { Type = "integer", Minimum = 0 }, Example = new OpenApiInteger(settings.TopExample) },
        new() { Name = "$skip", In = ParameterLocation.Query, Schema = new OpenApiSchema { Type = "integer", Minimum = 0 } },
        new() { Name = "$filter", In = ParameterLocation.Query, Schema = new OpenApiSchema { Type = "string" } },
        new() { Name = "$orderby", In = ParameterLocation.Query, Schema = new OpenApiSchema { Type = "string" } },
        new() { Name = "$select", In = ParameterLocation.Query, Schema = new OpenApiSchema { Type = "string" } },
        new() { Name = "$expand", In = ParameterLocation.Query, Schema = new OpenApiSchema { Type = "string" } },
        new() { Name = "$count", In = ParameterLocation.Query, Schema = new OpenApiSchema { Type = "boolean" } },
    ];

    private static List<OpenApiParameter> KeyParameters(IEdmEntityType type)
        => type.Key().Select(k => new OpenApiParameter { Name = k.Name, In = ParameterLocation.Path, Required = true, Schema = CreateSchema(k.Type) }).ToList();

    private static OpenApiSchema Reference(IEdmSchemaType type)
        => new() { Reference = new OpenApiReference { Type = ReferenceType.Schema, Id = type.FullName() } };

    private static OpenApiSchema CollectionSchema(IEdmEntityType type, OpenApiConvertSettings settings)
    {
        var schema = new OpenApiSchema
        {
            Type = "object",
            Title = $"Collection of {type.Name}",
            Properties = { ["value"] = new OpenApiSchema { Type = "array", Items = Reference(type) } },
        };
        if (settings.EnablePagination)
            schema.Properties["@odata.nextLink"] = new OpenApiSchema { Type = "string", Nullable = true };
        return schema;
    }

    private static OpenApiSchema CreateTypeSchema(IEdmSchemaType type)
    {
        if (type is IEdmEnumType enumType)
            return new OpenApiSchema
            {
                Type = "string", Title = enumType.Name,
                Enum = enumType.Members.Select(m => (IOpenApiAny)new OpenApiString(m.Name)).ToList(),
            };

        var schema = new OpenApiSchema { Type = "object", Title = type.Name };
        if (type is IEdmStructuredType structured)
        {
            foreach (var property in structured.DeclaredProperties)
                schema.Properties[property.Name] = CreateSchema(property.Type);
            if (structured.BaseType is IEdmSchemaType baseType)
                schema.AllOf.Add(Reference(baseType));
        }
        return schema;
    }

    private static OpenApiSchema CreateSchema(IEdmTypeReference type)
    {
        if (type.IsCollection())
            return new OpenApiSchema { Type = "array", Items = CreateSchema(type.AsCollection().ElementType()) };
        if (type.Definition is IEdmSchemaType { TypeKind: not EdmTypeKind.Primitive } schemaType)
            return new OpenApiSchema { Nullable = type.IsNullable, AllOf = { Reference(schemaType) } };

        // Here Byte, SByte and Int16 all become int32, and Single, Double and Decimal become plain
        // numbers. The library gives the small integers their own formats (uint8, int8, int16) and
        // lets floating-point and decimal values also be written as strings.
        var (openApiType, format) = type.PrimitiveKind() switch
        {
            EdmPrimitiveTypeKind.Boolean => ("boolean", null),
            EdmPrimitiveTypeKind.Byte or EdmPrimitiveTypeKind.SByte or EdmPrimitiveTypeKind.Int16 or EdmPrimitiveTypeKind.Int32 => ("integer", "int32"),
            EdmPrimitiveTypeKind.Int64 => ("integer", "int64"),
            EdmPrimitiveTypeKind.Single => ("number", "float"),
            EdmPrimitiveTypeKind.Double => ("number", "double"),
            EdmPrimitiveTypeKind.Decimal => ("number", "decimal"),
            EdmPrimitiveTypeKind.Guid => ("string", "uuid"),
            EdmPrimitiveTypeKind.Date => ("string", "date"),
            EdmPrimitiveTypeKind.DateTimeOffset => ("string", "date-time"),
            EdmPrimitiveTypeKind.TimeOfDay => ("string", "time"),
            EdmPrimitiveTypeKind.Duration => ("string", "duration"),
            EdmPrimitiveTypeKind.Binary => ("string", "base64url"),
            _ => ("string", (string?)null),
        };
        var schema = new OpenApiSchema { Type = openApiType, Format = format, Nullable = type.IsNullable };
        if (type.IsString() && type.AsString().MaxLength is int maxLength)
            schema.MaxLength = maxLength;
        return schema;
    }
}
