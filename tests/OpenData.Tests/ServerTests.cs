/*
 * Exercises the OData endpoint of a running back end shared through BackEndFixture: the CSDL
 * metadata, a create-read-update-delete round, a JSON batch with one change set, the OpenAPI
 * document in two formats, the Swagger UI configuration, and the route a model builder derives
 * from its version. Tests share one server and its data, so each writes text carrying a fresh GUID
 * and filters on it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OpenData.Tests;

/// <summary>
/// The program's context served as OData (039) at the route its model builder gives.
/// </summary>
[Collection(nameof(BackEndCollection))]
public class ServerTests(BackEndFixture backEnd)
{
    private HttpClient Client => backEnd.Client;

    [Fact]
    public async Task Metadata_ListsTheProgramsEntityAndItsSet()
    {
        var csdl = await Client.GetStringAsync($"{backEnd.ODataUrl}/$metadata");

        // The assertions match exact CSDL fragments, so attribute order and the spacing of
        // self-closing tags matter.
        Assert.Contains("<EntityType Name=\"Note\"><Key><PropertyRef Name=\"Id\" /></Key>", csdl);
        Assert.Contains("<Property Name=\"Text\" Type=\"Edm.String\" Nullable=\"false\" />", csdl);
        // The set's entity type is qualified with the BackEnd.OpenData namespace.
        Assert.Contains("<EntitySet Name=\"Notes\" EntityType=\"BackEnd.OpenData.Note\" />", csdl);
    }

    [Fact]
    public async Task Notes_PostGetWithFilterPatchAndDelete()
    {
        var text = $"crud {Guid.NewGuid()}";
        var created = await Client.PostAsJsonAsync($"{backEnd.ODataUrl}/Notes", new { Text = text });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        // The request sends no Id; the created entity comes back in the body with its Id, read as
        // a Guid.
        var id = (await created.Content.ReadFromJsonAsync<JsonObject>())!["Id"]!.GetValue<Guid>();

        var found = await Client.GetFromJsonAsync<JsonObject>($"{backEnd.ODataUrl}/Notes?$filter=Text eq '{text}'");
        Assert.Equal(id, Assert.Single(found!["value"]!.AsArray())!["Id"]!.GetValue<Guid>());

        // PATCH sends only Text and expects 204; the follow-up GET addresses the key in
        // parentheses while PATCH and DELETE use it as a path segment, so both styles are checked.
        var patched = await Client.PatchAsync($"{backEnd.ODataUrl}/Notes/{id}", JsonContent.Create(new { Text = text + " changed" }));
        Assert.Equal(HttpStatusCode.NoContent, patched.StatusCode);
        var note = await Client.GetFromJsonAsync<JsonObject>($"{backEnd.ODataUrl}/Notes({id})");
        Assert.Equal(text + " changed", note!["Text"]!.GetValue<string>());

        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"{backEnd.ODataUrl}/Notes/{id}")).StatusCode);
        // Once deleted, both reading and deleting again give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"{backEnd.ODataUrl}/Notes({id})")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.DeleteAsync($"{backEnd.ODataUrl}/Notes/{id}")).StatusCode);
    }

    [Fact]
    public async Task Batch_RunsEachRequestOfTheChangeSet()
    {
        var tag = Guid.NewGuid().ToString();
        // Both requests share atomicityGroup "notes", which makes them one change set in the JSON
        // batch format, and each url is given as just "Notes".
        var batch = new JsonObject
        {
            ["requests"] = new JsonArray(
                Request("1", new JsonObject { ["Text"] = $"batch {tag} 1" }),
                Request("2", new JsonObject { ["Text"] = $"batch {tag} 2" })),
        };

        var response = await Client.PostAsync($"{backEnd.ODataUrl}/$batch", new StringContent(batch.ToJsonString(), Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var answers = (await response.Content.ReadFromJsonAsync<JsonObject>())!["responses"]!.AsArray();
        // Every batch answer must be 201, and a count query with contains on the tag confirms both
        // notes were stored.
        Assert.All(answers, a => Assert.Equal(201, a!["status"]!.GetValue<int>()));
        var found = await Client.GetFromJsonAsync<JsonObject>($"{backEnd.ODataUrl}/Notes?$filter=contains(Text,'{tag}')&$count=true");
        Assert.Equal(2, found!["@odata.count"]!.GetValue<int>());

        static JsonObject Request(string id, JsonObject body) => new()
        {
            ["id"] = id, ["atomicityGroup"] = "notes", ["method"] = "POST", ["url"] = "Notes",
            ["headers"] = new JsonObject { ["content-type"] = "application/json" }, ["body"] = body,
        };
    }

    /// <summary>
    /// With no query the document is OpenAPI 3.0 JSON; asking for YAML at version 2.0 yields a
    /// swagger 2.0 document.
    /// </summary>
    [Theory]
    [InlineData("", "\"openapi\": \"3.0")]
    [InlineData("?$format=application/yaml;version=2.0", "swagger: '2.0'")]
    public async Task OpenApiDocument_IsServedFromTheModel_InTheFormatAsked(string query, string expected)
    {
        var document = await Client.GetStringAsync($"{backEnd.ODataUrl}/$openapi{query}");

        Assert.Contains(expected, document);
        // The path template names the key property in braces.
        Assert.Contains("/Notes/{Id}", document);
        Assert.Contains("BackEnd.OpenData.Note", document);
    }

    [Fact]
    public async Task SwaggerUi_ListsTheModelsDocument()
    {
        var configuration = await Client.GetStringAsync($"{backEnd.Url}/swagger/index.js");

        Assert.Contains("/odata/v1/$openapi", configuration);
    }

    /// <summary>
    /// The builder supplies only a version and an empty model update, so Route comes from the base
    /// class and depends on the version alone.
    /// </summary>
    private class VersionedBuilder(Version version) : Platform.OpenData.Server.EdmModelBuilderBase
    {
        public override Version Version => version;
        protected override void OnUpdateModel() { }
    }

    [Fact]
    public void Route_KeepsTheVersionsSignificantDigits()
    {
        // A zero minor part is dropped (1.0 gives v1, 10.0 gives v10) and a non-zero one is kept
        // as written, so 1.10 stays v1.10 rather than v1.1.
        Assert.Equal(["v1", "v2.5", "v1.10", "v10"], new[] { new Version(1, 0), new(2, 5), new(1, 10), new(10, 0) }.Select(v => new VersionedBuilder(v).Route));
    }
}
