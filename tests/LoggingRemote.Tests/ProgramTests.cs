using System.Net;
using System.Text;

namespace LoggingRemote.Tests;

public class ProgramTests
{
    [Fact]
    public async Task Program_WithItsHttpLoggerPointedAtItself_WritesItsOwnBatchesAsRemoteLogFiles()
    {
        var folder = Directory.CreateTempSubdirectory("remote-program").FullName;
        // A remote log file past the default 90 days: the program's cleanup task deletes it.
        var old = Path.Combine(folder, "Remote_2000-01-01.log");
        File.WriteAllText(old, "old");
        var url = $"http://127.0.0.1:{RunningProgram.FreePort()}";
        using var program = RunningProgram.Start("--urls", url, "--Logging:Http:IsEnabled=true", $"--Logging:Http:Address={url}", $"--Logging:Remote:Path={folder}");

        // Logged once the server listens, so its batch can be posted.
        var text = await WaitForAsync(folder, old, $"Now listening on: {url}");
        using var client = new HttpClient();
        var empty = await client.PostAsync($"{url}/api/logging", new StringContent("", Encoding.UTF8, "application/json"));
        var broken = await client.PostAsync($"{url}/api/logging", new StringContent("[{", Encoding.UTF8, "application/json"));

        // The batch is stamped with the address it came from.
        Assert.Contains("ListeningOnAddress 127.0.0.1", text);
        // The body is read without a check: the deserializer's error ends the request.
        Assert.Equal(HttpStatusCode.InternalServerError, empty.StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, broken.StatusCode);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Waits until the old file is gone and a remote log file holds the text; returns that file's text.
    /// </summary>
    private static async Task<string> WaitForAsync(string folder, string old, string text)
    {
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (true)
        {
            var written = "";
            foreach (var file in Directory.GetFiles(folder, "Remote_*.log").Where(f => f != old))
            {
                try
                {
                    using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                    written += reader.ReadToEnd();
                }
                catch (IOException)
                {
                }
            }
            if (written.Contains(text) && !File.Exists(old))
                return written;
            Assert.False(DateTime.UtcNow > until, $"no \"{text}\" (or {old} still there) in:\n{written}");
            await Task.Delay(100);
        }
    }
}
