using System.Diagnostics;

namespace HostingAvalonia.Tests;

public class ExampleTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(90);

    [Fact]
    public async Task Example_UnderXvfb_StartsThePlatformHost_AndShowsItsWindowWithTheViewModelFromTheHost()
    {
        // xvfb-run gives the example an X display of its own (-a: the first free one).
        var example = Path.Combine(AppContext.BaseDirectory, "AvaloniaHost.Example.dll");
        var start = new ProcessStartInfo("xvfb-run", ["-a", "dotnet", example])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        using var process = Process.Start(start)!;
        _ = process.StandardError.ReadToEndAsync();
        var output = new List<string>();
        try
        {
            var lines = ReadUntilAsync(process.StandardOutput, output, "Main window shown:");
            await lines.WaitAsync(Wait);
        }
        finally
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }

        var text = string.Join("\n", output);
        Assert.Contains("Background task ran", text);
        Assert.Contains("Main window shown: Platform on Avalonia - Hello from the platform host", text);
    }

    private static async Task ReadUntilAsync(StreamReader reader, List<string> output, string marker)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            output.Add(line);
            if (line.Contains(marker))
            {
                return;
            }
        }
        throw new Xunit.Sdk.XunitException("The example ended before its window was shown:\n" + string.Join("\n", output));
    }
}
