/*
 * Drives the remote logging endpoint over real HTTP through the three UseRemoteLogging overloads,
 * checking the URL, method, content type and authentication rules. Each case builds a web app on a
 * loopback port with Logging:Remote settings that point at the temporary folder. A middleware
 * placed ahead of the endpoint can mark the caller as authenticated, and the test then posts a
 * JSON batch holding one message. It checks the status code and what landed in the Remote_*.log
 * files: text appears only after a 200, and every other outcome must leave the files empty.
 */
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Logging.Remote;

namespace LoggingRemote.Tests;

public class MiddlewareTests : IDisposable
{
    private readonly string Folder = Directory.CreateTempSubdirectory("remote-middleware").FullName;

    public void Dispose() => Directory.Delete(Folder, true);

    [Theory]
    // UseRemoteLogging(): Logging:Remote of the application's configuration (Url "/in").
    [InlineData("settings", "POST", "/in", "application/json", false, 200)]
    [InlineData("settings", "POST", "/api/logging", "application/json", false, 404)]
    [InlineData("settings", "GET", "/in", "application/json", false, 404)]
    [InlineData("settings", "POST", "/in", "text/plain", false, 404)]
    // UseRemoteLogging(configuration): Logging:Remote of the root it is given.
    [InlineData("configuration", "POST", "/in", "application/json", false, 200)]
    // UseRemoteLogging("/in"): authentication required by default.
    [InlineData("path", "POST", "/in", "application/json", false, 401)]
    [InlineData("path", "POST", "/in", "application/json", true, 200)]
    public async Task Post_IsTakenAtTheUrl_FromAnAuthenticatedCallerWhereRequired(string overload, string method, string path, string contentType, bool authenticated, int expected)
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system pick a free port; once the app has started, app.Urls gives the
        // bound address. The settings and configuration overloads read the Url "/in" from here.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Urls"] = "http://127.0.0.1:0",
            ["Logging:Remote:Url"] = "/in",
            ["Logging:Remote:Path"] = Folder,
            ["Logging:Remote:Filename"] = "Remote",
        });
        builder.Logging.ClearProviders();
        await using var app = builder.Build();
        // This middleware is added before UseRemoteLogging so that it runs first and the endpoint
        // sees the user. A ClaimsIdentity with an authentication type ("Test") counts as
        // authenticated.
        app.Use((context, next) =>
        {
            if (authenticated)
                context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "client")], "Test"));
            return next(context);
        });
        // The result of the overload is discarded; the switch only chooses which registration the
        // case exercises.
        _ = overload switch
        {
            "settings" => app.UseRemoteLogging(),
            "configuration" => app.UseRemoteLogging(app.Configuration),
            _ => app.UseRemoteLogging("/in"),
        };
        await app.StartAsync();

        var body = JsonSerializer.Serialize(new[] { new PlatformBatchLoggerMessage { Timestamp = DateTimeOffset.Now, Category = "Client", LogLevel = LogLevel.Information, Message = "remote line" } });
        using var client = new HttpClient();
        using var request = new HttpRequestMessage(new HttpMethod(method), app.Urls.First() + path) { Content = new StringContent(body, Encoding.UTF8, contentType) };
        var response = await client.SendAsync(request);
        await app.StopAsync();

        Assert.Equal(expected, (int)response.StatusCode);
        // Text from all matching files is joined together; when no file exists the result is the
        // empty string.
        var written = string.Concat(Directory.GetFiles(Folder, "Remote_*.log").Select(File.ReadAllText));
        if (expected == 200)
        {
            Assert.Contains("Client 0  127.0.0.1", written);
            Assert.Contains("remote line", written);
        }
        else
            Assert.Equal("", written);
    }
}
