/*
 * Checks the persistent state, resource loader, EDM value converter and type mapper, each resolved
 * from a container built by ServicesProvider.Create, which takes configuration values as a
 * dictionary. The state tests point App:LocalDataPath at a fresh temporary folder and delete it at
 * the end. When that path is missing, saved state is expected to be lost. Type discriminators are
 * registered through static calls and then read through a JSON resolver.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

using Platform.Json;
using Platform.Services;

namespace Services.Tests;

public class DataServiceTests
{
    public class State
    {
        public string? Name { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// The attribute gives the section name Window, which lets the save and load overloads without
    /// a key find this type.
    /// </summary>
    [Platform.DependencyInjection.OptionsRegistration("Window")]
    public class WindowState
    {
        public int Width { get; set; }
    }

    [Fact]
    public async Task PersistentState_RoundTripsSectionsInTheLocalDataPath()
    {
        var folder = Path.Combine(Path.GetTempPath(), "services-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Each test uses its own folder, so no run reads a usersettings.json left behind by
            // another.
            using var provider = ServicesProvider.Create(new() { ["App:LocalDataPath"] = folder });
            var state = provider.GetRequiredService<IPersistentStateService>();

            // Keys are colon paths, like configuration sections. This one is nested under Users.
            await state.SaveUserStateAsync("Users:Current", new State { Name = "ann", Count = 2 }, default);
            await state.SaveUserStateAsync(new WindowState { Width = 640 }, default);

            var loaded = await state.LoadUserStateAsync("Users:Current", () => new State(), default);
            Assert.Equal(("ann", 2), (loaded!.Name, loaded.Count));
            Assert.Equal(640, (await state.LoadUserStateAsync(() => new WindowState(), default))!.Width);
            // A key that was never saved returns the object made by the factory.
            Assert.Equal("default", (await state.LoadUserStateAsync("Missing", () => new State { Name = "default" }, default))!.Name);
            // Both saves land in a single usersettings.json inside the local data path.
            Assert.True(File.Exists(Path.Combine(folder, "usersettings.json")));
        }
        finally
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task PersistentState_SavingOneNestedSection_KeepsItsSiblings()
    {
        var folder = Path.Combine(Path.GetTempPath(), "services-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var provider = ServicesProvider.Create(new() { ["App:LocalDataPath"] = folder });
            var state = provider.GetRequiredService<IPersistentStateService>();

            // Both keys share the parent Users. Saving Bob after Ann must keep Ann, which shows
            // that only the nested section is replaced.
            await state.SaveUserStateAsync("Users:Ann", new State { Name = "ann" }, default);
            await state.SaveUserStateAsync("Users:Bob", new State { Name = "bob" }, default);

            Assert.Equal("ann", (await state.LoadUserStateAsync("Users:Ann", () => new State(), default))!.Name);
            Assert.Equal("bob", (await state.LoadUserStateAsync("Users:Bob", () => new State(), default))!.Name);
        }
        finally
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task PersistentState_WithoutLocalDataPath_KeepsNothing()
    {
        using var provider = ServicesProvider.Create();
        var state = provider.GetRequiredService<IPersistentStateService>();

        // With no local data path the save still completes, but the load below falls back to the
        // factory's value.
        await state.SaveUserStateAsync("A", new State { Name = "lost" }, default);

        Assert.Equal("default", (await state.LoadUserStateAsync("A", () => new State { Name = "default" }, default))!.Name);
    }

    [Fact]
    public void ResourceLoaders_ReadEmbeddedResourcesByFolderPath()
    {
        using var provider = ServicesProvider.Create();
        var assembly = typeof(DataServiceTests).Assembly;
        var loader = provider.GetRequiredService<IResourceLoader>();
        var service = provider.GetRequiredService<ResourceLoaderService>();

        // The folder is given once with a trailing slash and once without. Both must find
        // Resources/greeting.txt in this assembly, and a missing name gives a null stream instead
        // of an exception.
        Assert.Equal("hello from a resource", loader.GetResourceString("greeting.txt", "Resources/", assembly));
        Assert.Equal("hello from a resource"u8.ToArray(), service.GetResourceBytes("greeting.txt", "Resources", assembly));
        Assert.Null(loader.GetResourceStream("missing.txt", "Resources", assembly));
    }

    [Fact]
    public void EdmConverter_ParsesFormatsAndConvertsDecimalDaysToTimeSpan()
    {
        using var provider = ServicesProvider.Create();
        var converter = provider.GetRequiredService<IEdmDataTypeConverter>();

        Assert.Equal(42, converter.ParseValue<int>("42"));
        Assert.Equal("42", converter.FormatValue(42));
        // A decimal counts as days: 1.5 days is 36 hours. The reverse conversion gives 1.5 back,
        // even when the target is a nullable decimal.
        Assert.Equal(TimeSpan.FromHours(36), converter.Convert(1.5m, typeof(TimeSpan)));
        Assert.Equal(1.5m, converter.Convert(TimeSpan.FromHours(36), typeof(decimal?)));
        // On bad input, the Try forms return false, while ParseValue with a Type throws
        // NotSupportedException.
        Assert.False(converter.TryParseValue<int>("x", out _));
        Assert.False(converter.TryConvert("x", typeof(int), out _));
        Assert.Throws<NotSupportedException>(() => converter.ParseValue("x", typeof(int)));
    }

    public abstract class Shape { }
    public class Circle : Shape { public double Radius { get; set; } }
    public class Square : Shape { public double Side { get; set; } }

    [Fact]
    public void TypeMapper_WritesAndReadsTypeDiscriminatorsThroughTheJsonResolver()
    {
        using var provider = ServicesProvider.Create();
        // The format "sq-{0}" yields "sq-Square" for Square. The asserts expect Circle, which is
        // added separately below, under its plain name "Circle".
        typeof(Square).Assembly.AddTypeMaps(typeof(Shape), "sq-{0}");
        Microsoft.Extensions.DependencyInjection.TypeMap.Add<Shape, Circle>();
        var mapper = provider.GetRequiredService<Platform.ITypeMapper>();
        var options = new JsonSerializerOptions { TypeInfoResolver = new TypeMapperJsonTypeInfoResolver(mapper) };

        // The array is serialized as Shape[], so its element type is abstract. The resolver must
        // write $type for every element and use that value to pick the concrete type when reading
        // back.
        var json = JsonSerializer.Serialize<Shape[]>(new Shape[] { new Circle { Radius = 1 }, new Square { Side = 2 } }, options);
        var shapes = JsonSerializer.Deserialize<Shape[]>(json, options)!;

        Assert.Contains("\"$type\":\"Circle\"", json);
        Assert.Contains("\"$type\":\"sq-Square\"", json);
        Assert.Equal(1, Assert.IsType<Circle>(shapes[0]).Radius);
        Assert.Equal(2, Assert.IsType<Square>(shapes[1]).Side);
        // The indexer looks up in both directions: base type and name give a type, and base type
        // and type give a name.
        Assert.Equal(typeof(Circle), mapper[typeof(Shape), "Circle"]);
        Assert.Equal("sq-Square", mapper[typeof(Shape), typeof(Square)]);
    }
}
