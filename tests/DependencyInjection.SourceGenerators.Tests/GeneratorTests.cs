/*
 * Each test compiles a source snippet with Harness.Compile, then runs one or more of the
 * Platform.DependencyInjection generators over it with Harness.Generate. It asserts that the
 * output compiles, loads the resulting assembly, and exercises the generated members through
 * reflection, using Create to build instances and Get to read properties. Tests of generated
 * service properties first call UseProvider, which hands a fresh provider to
 * ServiceHost.SetProvider before any generated object is created. The snippets reach the nested
 * test types through "using static" on this class, so those types must stay public.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Platform;
using Platform.DependencyInjection.SourceGenerators.Generators;
using Xunit;

namespace DependencyInjection.SourceGenerators.Tests;

public class GeneratorTests
{
    /// <summary>
    /// Passing true to GetType makes a missing generated type throw instead of returning null.
    /// </summary>
    static object Create(System.Reflection.Assembly assembly, string type, params object[] arguments)
        => Activator.CreateInstance(assembly.GetType(type, true)!, arguments)!;

    /// <summary>
    /// A property the generator did not emit makes GetProperty return null, and the null-forgiving
    /// access then throws.
    /// </summary>
    static object? Get(object target, string property)
        => target.GetType().GetProperty(property, (System.Reflection.BindingFlags)60)!.GetValue(target);

    /// <summary>
    /// Public nested types that the compiled snippets use as service types.
    /// </summary>
    public interface IClock { }
    public sealed class Clock : IClock { }
    /// <summary>
    /// Disposed records disposal, so tests can check that a scope or owner disposed it.
    /// </summary>
    public sealed class Repo : IDisposable { public bool Disposed; public void Dispose() => Disposed = true; }

    static IServiceProvider UseProvider()
    {
        // IClock is registered as a singleton and Repo as scoped; AddLogging is what lets the
        // ILogger property resolve.
        var provider = new ServiceCollection().AddLogging().AddSingleton<IClock, Clock>().AddScoped<Repo>().BuildServiceProvider();
        ServiceHost.SetProvider(provider);
        return provider;
    }

    [Fact]
    public void Service_properties_resolve_from_the_host_provider_and_a_disposed_scope()
    {
        var provider = UseProvider();
        // The generic attribute yields a property named after the type (Clock). The string
        // argument names the logger property MyLogger. The scope attribute puts Repo on a scope
        // that is disposed with the worker.
        var (compilation, run) = Harness.Generate(Harness.Compile("""
            using Microsoft.Extensions.Logging;
            using Platform.DependencyInjection;
            using static DependencyInjection.SourceGenerators.Tests.GeneratorTests;
            namespace Sample;
            [GenerateService<IClock>]
            [GenerateService<ILogger>("MyLogger")]
            [GenerateScopeService<Repo>(PropertyAccessibility.Public)]
            [GenerateDisposable]
            public partial class Worker { }
            """), new ServiceGenerator(), new DisposableGenerator());
        Harness.AssertCompiles(compilation, run);

        var worker = Create(Harness.Load(compilation), "Sample.Worker");
        // The generated ServiceProvider property is the very provider passed to SetProvider.
        Assert.Same(provider, Get(worker, "ServiceProvider"));
        Assert.Same(provider.GetService<IClock>(), Get(worker, "Clock"));
        Assert.NotNull(Get(worker, "MyLogger"));
        var repo = (Repo)Get(worker, "Repo")!;
        ((IDisposable)worker).Dispose();
        // Disposing the worker disposed its scope and, with it, the scoped Repo.
        Assert.True(repo.Disposed);
    }

    [Fact]
    public void Scoped_service_fields_become_properties_of_a_disposed_scope()
    {
        UseProvider();
        var (compilation, run) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            using static DependencyInjection.SourceGenerators.Tests.GeneratorTests;
            namespace Sample;
            [GenerateScope][GenerateDisposable]
            public partial class Job { [ScopedService] private Repo? _repo; }
            """), new ScopeGenerator(), new DisposableGenerator());
        Harness.AssertCompiles(compilation, run);

        var job = Create(Harness.Load(compilation), "Sample.Job");
        var repo = (Repo)Get(job, "Repo")!;
        // A second read returns the same Repo, so the property keeps the instance it resolved
        // first.
        Assert.Same(repo, Get(job, "Repo"));
        ((IDisposable)job).Dispose();
        Assert.True(repo.Disposed);
    }

    [Fact]
    public void Disposables_are_disposed_with_the_class_also_when_only_async()
    {
        var (compilation, run) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            namespace Sample;
            [GenerateDisposable][GenerateAsyncDisposable] public partial class Both { }
            [GenerateAsyncDisposable] public partial class AsyncOnly { }
            """), new DisposableGenerator());
        Harness.AssertCompiles(compilation, run);

        var assembly = Harness.Load(compilation);
        // AsyncOnly carries only the async attribute, yet it still has AddDisposable and disposes
        // the plain IDisposable Repo in DisposeAsync.
        foreach (var type in new[] { "Sample.Both", "Sample.AsyncOnly" })
        {
            var owner = Create(assembly, type);
            var repo = new Repo();
            owner.GetType().GetMethod("AddDisposable")!.Invoke(owner, [repo]);
            ((IAsyncDisposable)owner).DisposeAsync().AsTask().Wait();
            Assert.True(repo.Disposed, type);
        }
    }

    [Fact]
    public void Observable_properties_raise_value_change_events()
    {
        // The type attribute declares Age with the initial value 3. The _Name field yields a Name
        // property. OnAgeChanged counts calls to the Age change callback.
        var (compilation, run) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            namespace Sample
            {
                [GenerateObservable]
                [GenerateObservableProperty<int>("Age", 3)]
                public partial class Person
                {
                    [GenerateObservableProperty] private string _Name = "";
                    public int Changes;
                    void OnAgeChanged(int oldValue, int newValue) => Changes++;
                }
            }
            """), new ObservableGenerator());
        Harness.AssertCompiles(compilation, run);

        var person = Create(Harness.Load(compilation), "Sample.Person");
        var changed = new List<PropertyChangedEventArgs>();
        ((INotifyPropertyChanged)person).PropertyChanged += (_, e) => changed.Add(e);
        Assert.Equal(3, Get(person, "Age"));
        person.GetType().GetProperty("Name")!.SetValue(person, "Ada");
        person.GetType().GetProperty("Age")!.SetValue(person, 4);
        // Events arrive in the order the properties were set, first Name and then Age.
        Assert.Equal(["Name", "Age"], changed.Select(e => e.PropertyName));
        Assert.All(changed, e => Assert.Equal("PropertyValueChangedEventArgs", e.GetType().Name));
        // Setting Age from 3 to 4 calls OnAgeChanged exactly once.
        Assert.Equal(1, person.GetType().GetField("Changes")!.GetValue(person));
    }

    [Fact]
    public void Observable_classes_keep_their_own_SetPropertyValue_or_OnPropertyChange()
    {
        // Own's own SetPropertyValue is used by the generated setter, so Sets becomes 1. Vetoed's
        // OnPropertyChange returns false, so its value stays 0.
        var (compilation, run) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            namespace Sample
            {
                [GenerateObservable]
                public partial class Own
                {
                    [GenerateObservableProperty] private int _Size;
                    public int Sets;
                    protected bool SetPropertyValue<T>(ref T value, T newvalue, Action<T, T>? callback = null, string name = "")
                    {
                        Sets++;
                        value = newvalue;
                        return true;
                    }
                }
                [GenerateObservable]
                public partial class Vetoed
                {
                    [GenerateObservableProperty] private int _Size;
                    protected bool OnPropertyChange<T>(string name, T oldvalue, T newvalue) => false;
                }
            }
            """), new ObservableGenerator());
        Harness.AssertCompiles(compilation, run);

        var assembly = Harness.Load(compilation);
        var own = Create(assembly, "Sample.Own");
        own.GetType().GetProperty("Size")!.SetValue(own, 2);
        Assert.Equal(1, own.GetType().GetField("Sets")!.GetValue(own));
        var vetoed = Create(assembly, "Sample.Vetoed");
        vetoed.GetType().GetProperty("Size")!.SetValue(vetoed, 2);
        Assert.Equal(0, Get(vetoed, "Size"));
    }

    [Fact]
    public void Observable_field_with_another_property_name_backs_that_property()
    {
        // The "Total" argument names the property, overriding the name that would come from
        // _count.
        var (compilation, run) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            namespace Sample
            {
                [GenerateObservable]
                public partial class Tally { [GenerateObservableProperty("Total")] private int _count; }
            }
            """), new ObservableGenerator());
        Harness.AssertCompiles(compilation, run);

        var tally = Create(Harness.Load(compilation), "Sample.Tally");
        tally.GetType().GetProperty("Total")!.SetValue(tally, 5);
        Assert.Equal(5, Get(tally, "Total"));
    }

    [Fact]
    public void Observable_static_class_gets_static_members()
    {
        var (compilation, run) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            namespace Sample
            {
                [GenerateObservable]
                public static partial class Settings { [GenerateObservableProperty] private static int _Size; }
            }
            """), new ObservableGenerator());
        Harness.AssertCompiles(compilation, run);

        var settings = Harness.Load(compilation).GetType("Sample.Settings", true)!;
        var changed = new List<string?>();
        // The event and the property are static, so the handler is added with a null target and
        // the value is set with a null instance.
        settings.GetEvent("PropertyChanged")!.AddEventHandler(null, new PropertyChangedEventHandler((_, e) => changed.Add(e.PropertyName)));
        settings.GetProperty("Size")!.SetValue(null, 2);
        Assert.Equal(["Size"], changed);
    }

    [Fact]
    public void Global_namespace_classes_and_generic_twins_generate_apart()
    {
        var (compilation, run) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            [GenerateObservable]
            public partial class Counter { [GenerateObservableProperty] private int _Count; }
            namespace Sample
            {
                [GenerateObservable] public partial class Box { [GenerateObservableProperty] private int _Size; }
                [GenerateObservable] public partial class Box<T> { [GenerateObservableProperty] private int _Size; }
                [GenerateService] public partial class Job { }
                [GenerateService] public partial class Job<T> { }
            }
            """), new ObservableGenerator(), new ServiceGenerator());
        Harness.AssertCompiles(compilation, run);
        // Five classes, namely Counter, Box, Box<T>, Job and Job<T>, give five generated trees.
        // The generic twins and the class in the global namespace therefore each get their own
        // file.
        Assert.Equal(5, run.GeneratedTrees.Length);
    }

    [Fact]
    public void Enum_conversion_parses_and_names_members()
    {
        var (compilation, run) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            namespace Sample;
            [GenerateEnumConversion] public enum Color { Red, Green }
            """), new EnumConversionGenerator());
        Harness.AssertCompiles(compilation, run);

        var assembly = Harness.Load(compilation);
        var green = Enum.Parse(assembly.GetType("Sample.Color", true)!, "Green");
        // "GREEN" with true parses to Green, so that flag makes the match ignore case.
        Assert.Equal(green, Harness.Invoke(assembly, "Sample.ColorConversion", "Parse", "GREEN", true, null));
        Assert.Equal("Green", Harness.Invoke(assembly, "Sample.ColorConversion", "ToString", green));
    }

    [Fact]
    public void Enum_conversion_of_an_internal_enum_with_aliases_compiles()
    {
        var (compilation, run) = Harness.Generate(Harness.Compile("""
            using Platform.DependencyInjection;
            namespace Sample;
            [GenerateEnumConversion] internal enum Level { Low, High, Top = High }
            """), new EnumConversionGenerator());
        Harness.AssertCompiles(compilation, run);

        var assembly = Harness.Load(compilation);
        var high = Enum.Parse(assembly.GetType("Sample.Level", true)!, "High");
        // Top is an alias with High's value, so parsing "Top" gives High, and ToString gives back
        // "High".
        Assert.Equal(high, Harness.Invoke(assembly, "Sample.LevelConversion", "Parse", "Top", false, null));
        Assert.Equal("High", Harness.Invoke(assembly, "Sample.LevelConversion", "ToString", high));
    }
}
