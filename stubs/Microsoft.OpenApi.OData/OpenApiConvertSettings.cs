// Stand-in for Microsoft.OpenApi.OData (not served by NuGet), written from this project's callers (Platform.OpenData.Server's
// OpenApiControllerBase): the settings of the EDM-to-OpenAPI conversion.
namespace Microsoft.OpenApi.OData;

public class OpenApiConvertSettings
{
    /// <summary>The document's info version.</summary>
    public Version Version { get; set; } = new(1, 0);

    /// <summary>The service root, written as the document's server.</summary>
    public Uri ServiceRoot { get; set; } = new("http://localhost");

    /// <summary>Keys as path segments (/Items/1) rather than in parentheses (/Items(1)).</summary>
    public bool EnableKeyAsSegment { get; set; }

    /// <summary>Bound operations called by their name alone (no namespace prefix).</summary>
    public bool EnableUnqualifiedCall { get; set; }

    /// <summary>Each operation gets an operationId ("Items.Item.ListItem").</summary>
    public bool EnableOperationId { get; set; }

    /// <summary>Paths for the container's action and function imports.</summary>
    public bool EnableOperationImportPath { get; set; }

    /// <summary>Paths for the bound actions and functions.</summary>
    public bool EnableOperationPath { get; set; }

    /// <summary>Function parameters in the path escaped as in a call (name='value').</summary>
    public bool EnableUriEscapeFunctionCall { get; set; }

    /// <summary>List answers carry @odata.nextLink.</summary>
    public bool EnablePagination { get; set; }

    /// <summary>Responses of single entities list links to their navigation paths.</summary>
    public bool ShowLinks { get; set; }

    /// <summary>The example value of $top.</summary>
    public int TopExample { get; set; } = 50;

    /// <summary>Paths for the navigation properties of each entity set.</summary>
    public bool EnableNavigationPropertyPath { get; set; }
}
