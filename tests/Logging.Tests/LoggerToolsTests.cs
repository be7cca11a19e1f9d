/*
 * Tests standalone logging tools. It covers SuppressDuplicateMessageLogger in both its
 * message-comparing mode and its default mode, and the category names the factory extensions
 * build. It also covers filtering and trimming of stack-trace text, and SimpleLogger's file
 * writes, which must not throw. Outer and Inner supply a nested type and a generic argument, so
 * the expected names show how nesting and generics are written.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Logging.Tests;

public class Outer
{
    public class Inner { }
}

public class LoggerToolsTests
{
    private readonly ListLoggerProvider Provider = new();

    [Fact]
    public void SuppressDuplicateMessageLogger_PassesOnlyChangedMessages_UntilResumed()
    {
        var inner = Provider.CreateFactory().CreateLogger("Test");
        // Both wrappers forward to the same inner logger. The Message mode drops an entry equal to
        // the one before it. The default mode passes the first entry, keeps it as
        // SuppressedMessage and drops what follows until Resume is called.
        using var byMessage = new SuppressDuplicateMessageLogger(inner, LoggingSuppressionMode.Message);
        using var manual = new SuppressDuplicateMessageLogger(inner);
        ILogger logger = byMessage;
        foreach (var message in new[] { "a", "a", "b", "a" })
            logger.LogInformation(message);
        logger = manual;
        logger.LogInformation("x");
        logger.LogInformation("y");

        Assert.Equal(new[] { "a", "b", "a", "x" }, Provider.Entries.Select(e => e.Message));
        // A suppressing logger is listed by the static GetSuppressedMessages until it is disposed.
        Assert.Contains(manual, SuppressDuplicateMessageLogger.GetSuppressedMessages());
        Assert.Equal("x", manual.SuppressedMessage);

        // Resume returns the inner logger the first time and null when nothing is suppressed, and
        // after that entries pass through again.
        Assert.Same(inner, manual.Resume());
        Assert.Null(manual.Resume());
        logger.LogInformation("y");
        Assert.Equal("y", Provider.Entries.Last().Message);

        manual.Dispose();
        Assert.DoesNotContain(manual, SuppressDuplicateMessageLogger.GetSuppressedMessages());
    }

    [Fact]
    public void FactoryExtensions_NameCategories()
    {
        var factory = Provider.CreateFactory();

        factory.CreateBulkLogger<Outer.Inner>().LogInformation("1");
        factory.CreateGenericLogger<List<Outer>>().LogInformation("2");
        factory.CreateLogger("Orders", true, "Cart").LogInformation("3");
        factory.CreateLogger("Orders", false, "orders").LogInformation("4");
        factory.CreateLogger<Outer>(typeof(Outer.Inner)).LogInformation("5");
        factory.CreateBulkLogger(typeof(Dictionary<string, int[]>)).LogInformation("6");

        // In the expected names, bulk loggers are prefixed with Bulk. and generic arguments appear
        // in angle brackets. The Cart suffix and the extra type are added in parentheses, while
        // the orders suffix on Orders does not appear. The bulk Dictionary name keeps no type
        // arguments.
        Assert.Equal(new[]
        {
            "Bulk.Logging.Tests.Outer.Inner",
            "System.Collections.Generic.List<Logging.Tests.Outer>",
            "Bulk.Orders(Cart)",
            "Orders",
            "Logging.Tests.Outer(Logging.Tests.Outer.Inner)",
            "Bulk.System.Collections.Generic.Dictionary",
        }, Provider.Entries.Select(e => e.Category));
        Assert.IsAssignableFrom<IBulkLogger<Outer>>(factory.CreateBulkLogger<Outer>());
    }

    [Fact]
    public void StackTrace_FilterDropsExcludedFrames_AndTrimKeepsBothEnds()
    {
        // The trace mixes CRLF, LF and a blank line. Filtering trims each frame, drops blank lines
        // and removes frames of the listed prefixes, while * removes every frame and null input
        // gives null.
        var trace = "   at System.Threading.Wait()\r\n   at My.App.Run()\n\n   at Microsoft.Hosting.Start()";

        Assert.Equal(new[] { "at My.App.Run()" }, trace.FilterStackTrace("System.", "Microsoft."));
        Assert.Equal(3, trace.FilterStackTrace().Length);
        Assert.Empty(trace.FilterStackTrace("*"));
        Assert.Null(((string)null).FilterStackTrace());

        var rows = Enumerable.Range(0, 10).Select(i => i.ToString()).ToArray();
        // With a limit of 4, two rows are kept from each end around a ... row. A null limit
        // returns the very same array.
        Assert.Equal(new[] { "0", "1", "...", "8", "9" }, StackTraceExtensions.TrimStackTrace(rows, 4));
        Assert.Same(rows, StackTraceExtensions.TrimStackTrace(rows, null));
    }

    [Fact]
    public void SimpleLogger_AppendsToTheConfiguredFolder_AndNeverThrows()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var section = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["Logging:Path"] = folder }).Build().GetSection("Logging");
        var log = Path.Combine(folder, "LoggingErrors.log");
        try
        {
            // Only this call leaves a line. The bad format index and the write while the file is
            // held with FileShare.None both fail inside SimpleLogger without throwing.
            SimpleLogger.WriteLine(section, "{0} Logger failed", "Http");
            SimpleLogger.WriteLine(section, "{1} bad format", "x");
            using (new FileStream(log, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                SimpleLogger.WriteLine(section, "while locked");
            // WriteFile appends to the named file in the configured folder instead of replacing
            // it, which gives content+more.
            SimpleLogger.WriteFile(section, "dump.txt", "content");
            SimpleLogger.WriteFile(section, "dump.txt", "+more");

            var line = Assert.Single(File.ReadAllLines(log));
            Assert.EndsWith(" Http Logger failed", line);
            Assert.Equal("content+more", File.ReadAllText(Path.Combine(folder, "dump.txt")));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
