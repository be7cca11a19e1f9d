/*
 * Runs the codegen example as a separate process against the back end's $metadata. It then checks
 * the C# file written to a new temporary folder, and removes that folder whether or not the
 * asserts pass.
 */
namespace OpenData.Tests;

/// <summary>
/// The codegen example (044's host) writing C# for the program's entity from the running program's $metadata.
/// </summary>
[Collection(nameof(BackEndCollection))]
public class CodegenTests(BackEndFixture backEnd)
{
    [Fact]
    public async Task CodegenExample_WritesAClassForTheProgramsEntity()
    {
        // A new GUID per run keeps the folder unique, so output from an earlier run cannot satisfy
        // the asserts.
        var output = Path.Combine(Path.GetTempPath(), $"codegen-{Guid.NewGuid():N}");
        try
        {
            using var example = new RunningProgram("examples/Codegen", "Codegen.Example.dll", null,
                                                   $"--Codegen:Csdl={backEnd.ODataUrl}/$metadata", $"--Codegen:Output={output}");

            // A non-zero exit code fails the test before the generated file is read.
            Assert.Equal(0, await example.ExitCodeAsync());
            var code = await File.ReadAllTextAsync(Path.Combine(output, "BackEnd.OpenData.g.cs"));
            Assert.Contains("namespace BackEnd.OpenData;", code);
            Assert.Contains("public partial class Note", code);
            Assert.Contains("public Guid Id { get; set; }", code);
            // The property type is expected as String, the .NET type name, not the C# keyword.
            Assert.Contains("public String Text { get; set; }", code);
        }
        finally
        {
            if (Directory.Exists(output))
                Directory.Delete(output, true);
        }
    }
}
