/*
 * Tests the registration source generator in two ways. A shared sample is compiled, run through
 * the generator and loaded, and its generated Module.ConfigureServices is invoked once; most tests
 * then inspect either the generated text or the service provider built from it. The remaining
 * tests compile their own small sources and check the generated text or the compilation. One of
 * them chains a library compilation into a program compilation to exercise AddModules across a
 * reference.
 */
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Platform.DependencyInjection;
using Platform.DependencyInjection.Services;
using Platform.DependencyInjection.SourceGenerators.Generators;
using Xunit;

namespace DependencyInjection.SourceGenerators.Tests;

public class RegistrationGeneratorTests
{
    // In Platform.Hosting.*, the class Platform.Hosting.Platform hides the namespace Platform.
    const string Sample = """
        using System.Net;
        using Platform.DependencyInjection;

        namespace Platform.Hosting { public class Platform { } }

        namespace Platform.Hosting.Sample
        {
            [GenerateRegistrations]
            public static partial class Module { }

            public interface IRepo { }
            public interface IA { }
            public interface IB { }
            public interface IBox<T> { }
            public interface IWeather { HttpClient Client { get; } }
            public interface IPlugin { }

            [Singleton] public class Clock { }
            [Scoped(typeof(IRepo))] public class Repo : IRepo { }
            [Singleton][ServiceAlias<IA>][ServiceAlias(typeof(IB))] public class Multi : IA, IB { }
            [Singleton(typeof(IBox<>))] public class Box<T> : IBox<T> { }
            [OptionsRegistration(":App")] public class AppOptions { public string? Name { get; set; } }

            [Singleton] public class Handlers : IHttpMessageHandlerFactory
            {
                public int Created;
                public HttpMessageHandler CreateHandler(string name) { Created++; return new HttpClientHandler(); }
            }
            [HttpClientRegistration<IWeather, Handlers>] public class Weather(HttpClient client) : IWeather { public HttpClient Client => client; }

            [TypeMap] public abstract class Shape { }
            [TypeMap("sq")] public class Square : Shape { }

            [Resolve<IPlugin>] public class PluginA : IPlugin { }
        }
        """;

    /// <summary>
    /// Built once on first use and shared by every test in the class, so all of them see one
    /// generated text, one loaded assembly and one provider.
    /// </summary>
    static readonly Lazy<(string Text, IServiceProvider Provider, Assembly Assembly)> Run = new(() =>
    {
        var (compilation, run) = Harness.Generate(Harness.Compile(Sample), new RegistrationGenerator());
        var assembly = Harness.Load(compilation);
        var services = new ServiceCollection();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["App:Name"] = "root" }).Build();
        // The section handed over is "Other", which holds no keys. The options test can therefore
        // only pass if the ":App" section of AppOptions walks up to the root and reads "App:Name".
        Harness.Invoke(assembly, "Platform.Hosting.Sample.Module", "ConfigureServices", services, configuration.GetSection("Other"));
        return (Harness.Generated(run), services.BuildServiceProvider(), assembly);
    });

    /// <summary>
    /// The lookup throws when the name is missing rather than returning null. Generic types need
    /// their arity suffix, as in "Box`1".
    /// </summary>
    static Type Type(string name) => Run.Value.Assembly.GetType("Platform.Hosting.Sample." + name, true)!;

    [Fact]
    public void ConfigureServices_registers_the_lifetime_attributes_and_their_aliases()
    {
        var provider = Run.Value.Provider;
        Assert.IsType(Type("Clock"), provider.GetService(Type("Clock")));
        using var scope = provider.CreateScope();
        Assert.IsType(Type("Repo"), scope.ServiceProvider.GetService(Type("IRepo")));
        // Both aliases cast the one Multi singleton, as the expected text in the theory below
        // shows, so IA and IB resolve to the same instance.
        Assert.Same(provider.GetService(Type("IA")), provider.GetService(Type("IB")));
        // The open generic registration is closed here over int, which shows that IBox<> maps to
        // Box<> for any argument.
        Assert.IsType(Type("Box`1").MakeGenericType(typeof(int)), provider.GetService(Type("IBox`1").MakeGenericType(typeof(int))));
    }

    /// <summary>
    /// Each case must appear verbatim in the generated text. The multi-line case fixes the
    /// generator's indentation of continuation lines and lists the IB alias before IA.
    /// </summary>
    [Theory]
    [InlineData("services.AddSingleton<global::Platform.Hosting.Sample.Clock>();")]
    [InlineData("services.AddScoped<global::Platform.Hosting.Sample.IRepo, global::Platform.Hosting.Sample.Repo>();")]
    [InlineData("""
        services.AddSingleton<global::Platform.Hosting.Sample.Multi>();
                services.AddSingleton(s => (global::Platform.Hosting.Sample.IB)s.GetService<global::Platform.Hosting.Sample.Multi>());
                services.AddSingleton(s => (global::Platform.Hosting.Sample.IA)s.GetService<global::Platform.Hosting.Sample.Multi>());
        """)]
    [InlineData("services.AddSingleton( typeof(global::Platform.Hosting.Sample.IBox<>), typeof(global::Platform.Hosting.Sample.Box<>) );")]
    public void Zero_one_and_more_aliases_give_their_own_registration_forms(string line)
    {
        // Line endings are normalised on both sides, so the comparison does not depend on how the
        // raw string literal or the generated file ended its lines.
        Assert.Contains(line.ReplaceLineEndings("\n"), Run.Value.Text.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void Options_section_with_a_leading_colon_binds_from_the_root()
    {
        // AppOptions exists only in the loaded assembly, so both the options type and its Value
        // are reached by reflection.
        var options = Run.Value.Provider.GetRequiredService(typeof(IOptions<>).MakeGenericType(Type("AppOptions")));
        var value = options.GetType().GetProperty("Value")!.GetValue(options)!;
        Assert.Equal("root", value.GetType().GetProperty("Name")!.GetValue(value));
    }

    [Fact]
    public void Http_client_is_registered_under_its_service_with_the_handler_factory()
    {
        var provider = Run.Value.Provider;
        var client = provider.GetRequiredService(Type("IWeather"));
        Assert.IsType(Type("Weather"), client);
        // Handlers is a singleton, so its Created count covers every handler it made in the shared
        // provider. The expected 1 relies on this being the only test in the class that resolves
        // IWeather.
        Assert.Equal(1, (int)Type("Handlers").GetField("Created")!.GetValue(provider.GetRequiredService(Type("Handlers")))!);
    }

    [Fact]
    public void Type_maps_and_resolvers_are_added_to_the_static_tables()
    {
        // Reading Run.Value first makes sure ConfigureServices has run. TypeMapper and
        // ServiceResolver are then created fresh, so they can only see the sample's entries
        // through the static tables that call filled.
        var provider = Run.Value.Provider;
        Assert.Equal(Type("Square"), new TypeMapper()["sq"]);
        Assert.Contains(Type("PluginA"), new ServiceResolver(provider).ResolveImplementationTypes(Type("IPlugin")));
    }

    [Fact]
    public void Db_context_is_registered_through_its_configure_service()
    {
        // Only the generated text is checked here, not whether it compiles.
        var (_, run) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            namespace Data;
            [GenerateRegistrations] public partial class Module { }
            [DbContextRegistration(name: "main")] public class Ctx { }
            """), new RegistrationGenerator());
        // The call resolves the generic configure service for Ctx and casts it to the non-generic
        // interface. It then passes the builder and the name given in the attribute.
        Assert.Contains("services.AddDbContextFactory<global::Data.Ctx>((s,b) => ((global::Platform.EntityFramework.IPlatformDbContextConfigure)"
            + "s.GetRequiredService<global::Platform.EntityFramework.IPlatformDbContextConfigure<global::Data.Ctx>>()).Configure(b, \"main\"));",
            Harness.Generated(run));
    }

    [Fact]
    public void Unmarked_subclass_of_a_named_type_map_is_added_under_its_own_name()
    {
        var (_, run) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            namespace Data;
            [GenerateRegistrations] public partial class Module { }
            public interface IAnimal { }
            [TypeMap("animal", typeof(IAnimal))] public class Animal : IAnimal { }
            public class Dog : Animal { }
            """), new RegistrationGenerator());
        // The marked type's own name and target interface are written out as given.
        Assert.Contains("TypeMapper.Add<global::Data.Animal, global::Data.IAnimal>(\"animal\");", Harness.Generated(run));
        // Dog carries no attribute but derives from Animal. It is added against Animal's interface
        // with null in place of a name.
        Assert.Contains("TypeMapper.Add<global::Data.Dog, global::Data.IAnimal>(null);", Harness.Generated(run));
    }

    [Fact]
    public void Add_modules_calls_the_modules_of_referenced_assemblies()
    {
        // The library is compiled under the assembly name "Lib" and then handed to the program
        // compilation below as a metadata reference.
        var (library, _) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            namespace Lib;
            [GenerateRegistrations] public static partial class Module { }
            [Singleton] public class LibService { }
            """, "Lib"), new RegistrationGenerator());
        // The true argument makes the generator emit ModuleExtensions.AddModules, which the test
        // calls below.
        var (program, _) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            namespace App;
            [GenerateRegistrations(true)] public static partial class Module { }
            [Singleton] public class AppService { }
            """, "App", library.ToMetadataReference()), new RegistrationGenerator());

        // Both compilations are loaded together, so the program's reference to Lib can be resolved
        // at run time.
        var assembly = Harness.Load(library, program);
        var services = new ServiceCollection();
        Harness.Invoke(assembly, "App.ModuleExtensions", "AddModules", services, new ConfigurationBuilder().Build());

        var provider = services.BuildServiceProvider();
        Assert.NotNull(provider.GetService(assembly.GetType("App.AppService", true)!));
        // Single rather than Contains, so a library module that was called twice, and registered
        // its service twice, also fails.
        Assert.Single(services, s => s.ServiceType.FullName == "Lib.LibService");
    }

    [Fact]
    public void Two_marked_classes_of_one_name_get_their_own_files()
    {
        // Two classes share the name Module in different namespaces.
        var (compilation, run) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            namespace A { [GenerateRegistrations] public partial class Module { } }
            namespace B { [GenerateRegistrations] public partial class Module { } }
            """), new RegistrationGenerator());
        // AssertCompiles guards against the generated files colliding. The count below shows each
        // class got a file of its own.
        Harness.AssertCompiles(compilation, run);
        Assert.Equal(2, run.GeneratedTrees.Length);
    }
}
