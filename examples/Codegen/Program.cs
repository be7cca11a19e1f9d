using Codegen.Example;
using Platform.Hosting;

// A code-generation tool on Platform.Codegen's host: HostApplication runs each CodeGenerator (here EntityCodeGenerator, which
// writes C# classes for the entity types of a CSDL document), then the program ends.
//   dotnet run --project examples/Codegen -- --Codegen:Csdl=<file or http://host/odata/.../$metadata> --Codegen:Output=<folder>
// Without arguments it reads BackEnd.csdl.xml (the program's $metadata, saved) and writes Generated/.
var builder = PlatformConsoleApplication.CreateBuilder(typeof(Program).Assembly);
builder.AddModules();
return await builder.BuildPlatform().RunPlatformAsync(CancellationToken.None);
