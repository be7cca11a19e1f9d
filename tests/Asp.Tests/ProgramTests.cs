/*
 * Starts the program once for the whole test class and sends it real HTTP requests. ProgramFixture
 * gives the program its settings as environment entries and its Basic credentials as switch/value
 * pairs, and points its log and temp paths into a folder that Dispose deletes. Each test builds
 * requests through SendAsync, which can add a Basic header and a setup callback. The tests then
 * check status codes, bodies, files under Uploads and Logs, and the program's console Output. Log
 * files and console lines can appear after the response, so several tests poll against a deadline
 * before asserting.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Asp.Tests;

/// <summary>
/// One run of the program for the HTTP jobs: its log files and uploads go to a folder of the test's
/// own, the web host takes forwarded headers, and basic authentication admits the test's own user (the
/// shipped settings admit nobody).
/// </summary>
public sealed class ProgramFixture : IDisposable
{
    /// <summary>
    /// The credentials the program receives on its command line; SignIn joins them for the Basic
    /// header.
    /// </summary>
    public const string User = "tester", Password = "tester-password";

    public ProgramFixture()
    {
        // Root is already set here because property initializers run before the constructor body.
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Uploads);
        // Keys use the double-underscore form, one level per underscore pair, so
        // "Logging__File__Path" names the same setting as Logging:File:Path.
        Program = RunningProgram.Start(new Dictionary<string, string>
        {
            ["Logging__File__IsEnabled"] = "true",
            ["Logging__File__Path"] = Logs,
            // The uploaders write to the temp path.
            ["TMPDIR"] = Uploads,
            ["Kestrel__ForwardedHeaders_Enabled"] = "true",
            ["Logging__Options__IncludeHttpBody"] = "true",
        }, "--Authentication:Basic:Username", User, "--Authentication:Basic:Password", Password);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each fixture gets its own folder
    /// under the temp path.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "Asp.Tests-" + Guid.NewGuid().ToString("N"));
    public string Logs => Path.Combine(Root, "logs");
    public string Uploads => Path.Combine(Root, "uploads");
    public RunningProgram Program { get; }
    public HttpClient Client { get; } = new();

    public void Dispose()
    {
        // The program is disposed before Root is deleted, because it writes its logs and uploads
        // under Root.
        Program.Dispose();
        Client.Dispose();
        Directory.Delete(Root, true);
    }
}

public class ProgramTests(ProgramFixture fixture) : IClassFixture<ProgramFixture>
{
    private readonly RunningProgram Program = fixture.Program;
    /// <summary>
    /// Resolves to "tester:tester-password"; SendAsync encodes it as UTF-8 and then base64 for the
    /// Basic header.
    /// </summary>
    private const string SignIn = ProgramFixture.User + ":" + ProgramFixture.Password;

    /// <summary>
    /// With a null user no Authorization header is sent, which the Notes, upload and swagger
    /// requests rely on.
    /// </summary>
    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? user = null, Action<HttpRequestMessage>? setup = null)
    {
        // The request is built inside a callback, so RunningProgram.SendAsync receives a factory
        // rather than a finished message.
        return RunningProgram.SendAsync(fixture.Client, () =>
        {
            var request = new HttpRequestMessage(method, Program.Url + path);
            if (user != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user)));
            setup?.Invoke(request);
            return request;
        });
    }

    [Fact]
    public async Task LogFileApi_ListsTheProgramsOwnLogFiles_AndReturnsOne()
    {
        // The file logger writes in batches: the list fills once its first batch is out.
        string name;
        // Allows 30 seconds for the first batch, checking every 200 ms; the assert at the end of
        // each round fails the test once the time is up.
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (true)
        {
            using var list = await SendAsync(HttpMethod.Get, "/api/Logging", SignIn);
            Assert.Equal(HttpStatusCode.OK, list.StatusCode);
            var files = JsonDocument.Parse(await list.Content.ReadAsStringAsync()).RootElement;
            if (files.GetArrayLength() > 0)
            {
                name = files[0].GetProperty("name").GetString()!;
                Assert.Equal("BackEnd", files[0].GetProperty("service").GetString());
                break;
            }
            Assert.True(DateTime.UtcNow < until, "no log file listed");
            await Task.Delay(200);
        }

        using var file = await SendAsync(HttpMethod.Get, $"/api/Logging/File/{name}", SignIn);

        Assert.Equal(HttpStatusCode.OK, file.StatusCode);
        Assert.Equal("text/plain", file.Content.Headers.ContentType!.MediaType);
        // The listed name carries no extension; the file on disk is that name plus ".log" in the
        // fixture's Logs folder.
        Assert.True(File.Exists(Path.Combine(fixture.Logs, name + ".log")));
        Assert.Contains("Starting application", await file.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RestController_CreatesListsWithASelectionUpdatesAndDeletesANote()
    {
        // A random mark keeps the Where filter to this test's notes, since every test in the class
        // shares one program.
        var mark = Guid.NewGuid().ToString("N");
        async Task<JsonElement> JsonAsync(HttpResponseMessage response) => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Action<HttpRequestMessage> Body(object value) => request => request.Content = JsonContent.Create(value);

        // "b" is posted before "a", so Order=Text must reorder them for Take=1 to return "a".
        using var first = await SendAsync(HttpMethod.Post, "/api/Notes", setup: Body(new { text = mark + " b" }));
        using var second = await SendAsync(HttpMethod.Post, "/api/Notes", setup: Body(new { text = mark + " a" }));
        Assert.Equal(HttpStatusCode.Created, first.StatusCode);
        var id = (await JsonAsync(first)).GetProperty("id").GetString();
        Assert.EndsWith("/api/Notes/" + id, first.Headers.Location!.ToString());

        var where = Uri.EscapeDataString($"Text.StartsWith(\"{mark}\")");
        // filterCount counts both matches (2) even though Take=1 returns only one entity.
        using var list = await SendAsync(HttpMethod.Get, $"/api/Notes?Where={where}&Order=Text&Take=1");
        var selection = await JsonAsync(list);
        Assert.Equal(2, selection.GetProperty("filterCount").GetInt32());
        Assert.Equal(mark + " a", Assert.Single(selection.GetProperty("entities").EnumerateArray()).GetProperty("text").GetString());

        // The PUT body repeats the id next to the new text, and the expected answer is 202
        // Accepted rather than 200.
        using var put = await SendAsync(HttpMethod.Put, "/api/Notes/" + id, setup: Body(new { id, text = mark + " c" }));
        using var read = await SendAsync(HttpMethod.Get, "/api/Notes/" + id);
        Assert.Equal(HttpStatusCode.Accepted, put.StatusCode);
        Assert.Equal(mark + " c", (await JsonAsync(read)).GetProperty("text").GetString());

        using var delete = await SendAsync(HttpMethod.Delete, "/api/Notes/" + id);
        using var gone = await SendAsync(HttpMethod.Get, "/api/Notes/" + id);
        // The delete answers 200, and the read that follows answers 404.
        Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
    }

    [Fact]
    public async Task BasicAuthentication_RefusesAWrongPassword_AndAdmitsTheRightOne()
    {
        // The right user with a wrong password must get 401 with exactly one challenge, and that
        // challenge uses the Basic scheme.
        using var wrong = await SendAsync(HttpMethod.Get, "/api/Logging", ProgramFixture.User + ":wrong");
        using var right = await SendAsync(HttpMethod.Get, "/api/Logging", SignIn);

        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("Basic", wrong.Headers.WwwAuthenticate.Single().Scheme);
        Assert.Equal(HttpStatusCode.OK, right.StatusCode);
    }

    [Fact]
    public async Task TusUpload_CreatesTheUpload_AndItsDataLandsInAFile()
    {
        using var create = await SendAsync(HttpMethod.Post, "/api/Upload/Tus", setup: request =>
        {
            request.Headers.Add("Tus-Resumable", "1.0.0");
            // An Upload-Length of 9 matches the nine UTF-8 bytes of "tus data!", so one PATCH
            // completes the upload.
            request.Headers.Add("Upload-Length", "9");
        });
        Assert.Equal(HttpStatusCode.Created, create.StatusCode);
        // The Location header as sent is used as the upload id and appended to the Tus path.
        var id = create.Headers.Location!.OriginalString;

        using var patch = await SendAsync(HttpMethod.Patch, "/api/Upload/Tus/" + id, setup: request =>
        {
            request.Headers.Add("Tus-Resumable", "1.0.0");
            request.Headers.Add("Upload-Offset", "0");
            request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes("tus data!"));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/offset+octet-stream");
        });

        Assert.Equal(HttpStatusCode.NoContent, patch.StatusCode);
        // An offset of 9 after the PATCH means every byte was accepted.
        Assert.Equal("9", patch.Headers.GetValues("Upload-Offset").Single());
        // The data lands in Uploads because the fixture set TMPDIR to that folder.
        Assert.Equal("tus data!", File.ReadAllText(Path.Combine(fixture.Uploads, $"WebApi-Uploader-Tus-Upload-{id}.tmp")));
    }

    [Fact]
    public async Task MultipartUpload_LandsTheFile_AndItsFormIsMaskedInTheLog()
    {
        // A random form value, so finding it anywhere in the logs can only mean this request's
        // form was written unmasked.
        var secret = Guid.NewGuid().ToString("N");
        using var response = await SendAsync(HttpMethod.Post, "/api/Upload/Multipart", setup: request =>
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(secret), "password");
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("multipart data")), "file", "data.txt");
            request.Content = form;
        });

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        var file = Assert.Single(Directory.GetFiles(fixture.Uploads, "WebApi-Uploader-MultiPart-Upload-*.tmp"));
        Assert.Equal("multipart data", File.ReadAllText(file));

        // Bodies are logged (IncludeHttpBody), but a form's fields are sensitive data.
        string Log() => string.Concat(Directory.GetFiles(fixture.Logs, "*.log").Select(File.ReadAllText));
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        // The check waits until the request's own log line exists; without that wait, the absence
        // check could pass only because nothing had been written yet.
        while (!Log().Contains("/api/Upload/Multipart => 204") && DateTime.UtcNow < until)
            await Task.Delay(200);
        Assert.Contains("/api/Upload/Multipart => 204", Log());
        Assert.DoesNotContain(secret, Log());
    }

    [Fact]
    public async Task OpenApiDocuments_AndSwaggerUi_AreServed()
    {
        using var api = await SendAsync(HttpMethod.Get, "/swagger/v1/swagger.json");
        using var logging = await SendAsync(HttpMethod.Get, "/swagger/Logging/swagger.json");
        using var ui = await SendAsync(HttpMethod.Get, "/swagger/api/index.html");

        Assert.Contains("\"/api/Upload/Multipart\"", await api.Content.ReadAsStringAsync());
        var document = JsonDocument.Parse(await logging.Content.ReadAsStringAsync()).RootElement;
        var list = document.GetProperty("paths").GetProperty("/api/Logging").GetProperty("get");
        // The platform's filters: the logging texts, the authorization and error responses.
        Assert.Equal("Gets a list of available log files", list.GetProperty("description").GetString());
        // The 401 and 500 entries come from the platform's filters, not from the controller.
        Assert.True(list.GetProperty("responses").TryGetProperty("401", out _));
        Assert.True(list.GetProperty("responses").TryGetProperty("500", out _));
        Assert.Equal(HttpStatusCode.OK, ui.StatusCode);
        Assert.Equal("text/html", ui.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task RequestLogging_LogsEachRequestWithItsStatus()
    {
        // No user is sent, so the expected console line ends in 401; the query string makes the
        // line unique to this test.
        using var response = await SendAsync(HttpMethod.Get, "/api/Logging?pattern=none");

        var until = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        // Polls the console output for up to 10 seconds, and the failure message shows everything
        // printed so far.
        while (!Program.Output.Contains($"GET {Program.Url}/api/Logging?pattern=none => 401"))
        {
            Assert.True(DateTime.UtcNow < until, Program.Output);
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task WebHostSetup_TakesTheClientAddressFromForwardedHeaders()
    {
        // The fixture enabled forwarded headers, so the logged remote address should be the
        // X-Forwarded-For value, followed by a port.
        using var response = await SendAsync(HttpMethod.Get, "/swagger/index.html?forwarded", setup: request =>
            request.Headers.Add("X-Forwarded-For", "192.0.2.10"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        while (!Program.Output.Contains("HttpInRemoteAddress = 192.0.2.10:"))
        {
            Assert.True(DateTime.UtcNow < until, Program.Output);
            await Task.Delay(100);
        }
    }
}
