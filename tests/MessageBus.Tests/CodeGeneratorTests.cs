/*
 * Checks that a design-time builder writes a MessageBus.cs file holding client and server code for
 * a contract interface. ISample, marked as topic "Sample" version "1.0", is the contract.
 * SampleBuilder sets its output directory and bus name in the constructor, then GenerateCode adds
 * a client and a server for the contract and writes the code. The test reads the file and looks
 * for the namespace, the topics class, the client and server types, and both method names.
 */
using Platform.MessageBus.CodeGenerator;
using Platform.MessageBus.Implementation;

namespace MessageBus.Tests;

[MessageBusTopic("Sample", "1.0")]
public interface ISample
{
    string Upper(string text);

    void Note(string text);
}

/// <summary>
/// A design-time builder as a project writes one: a client and a server for a contract.
/// </summary>
public class SampleBuilder : DesignTimeMessageBusBuilder
{
    public SampleBuilder(string directory)
    {
        // Set in the constructor so they are in place before GenerateCode reaches WriteCode.
        OutputDirectory = directory;
        BusName = "Sample";
    }

    public override void GenerateCode()
    {
        // Both AddClient and AddServer come before WriteCode, so the single written file holds
        // both sides.
        AddClient<ISample>();
        AddServer<ISample>();
        WriteCode();
    }
}

public class CodeGeneratorTests
{
    [Fact]
    public void WriteCode_WritesClientAndServerCodeForTheContract()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            new SampleBuilder(directory).GenerateCode();

            var code = File.ReadAllText(Path.Combine(directory, "MessageBus.cs"));
            Assert.Contains("namespace MessageBus.Tests", code);
            Assert.Contains("public static class SampleTopics", code);
            Assert.Contains("interface ISampleClient", code);
            Assert.Contains("class SampleClient", code);
            Assert.Contains("interface ISampleServer", code);
            Assert.Contains("class SampleServer", code);
            Assert.Contains("\"Upper\"", code);
            Assert.Contains("\"Note\"", code);
        }
        finally
        {
            // Runs even when an assertion fails, so the temporary folder is always removed.
            Directory.Delete(directory, true);
        }
    }
}
