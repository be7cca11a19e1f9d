/*
 * Compiles Avalonia control samples with the property and data-context generators and checks that
 * they build. It then loads the assembly and inspects the generated members by reflection.
 */
using Avalonia;
using Platform.DependencyInjection.SourceGenerators.Generators;
using Xunit;

namespace DependencyInjection.SourceGenerators.Tests;

public class AvaloniaGeneratorTests
{
    [Fact]
    public void Properties_and_routed_events_are_registered_on_the_control()
    {
        // The sample covers each attribute form: class-level styled, direct and attached
        // properties and a routed event, field-level properties on Gauge, and owner properties on
        // Dial that reuse Gauge's.
        var (compilation, run) = Harness.Generate(Harness.Compile("""
            using Avalonia.Controls;
            using Avalonia.Data;
            using Avalonia.Interactivity;
            using Platform.DependencyInjection;
            namespace Sample;
            [GenerateAvaloniaProperties]
            [GenerateAvaloniaStyledProperty<int>("Value", 5, BindingMode.TwoWay)]
            [GenerateAvaloniaDirectProperty<string>("Caption")]
            [GenerateAvaloniaAttachedProperty<Control, bool>("Pinned")]
            [GenerateAvaloniaRoutedEvent<RoutedEventArgs>("Tapped2", RoutingStrategies.Bubble)]
            public partial class Gauge : Control
            {
                [GenerateAvaloniaStyledProperty] private static readonly double _Scale = 1.5;
                [GenerateAvaloniaDirectProperty(isReadOnly: true)] private string _Text = "";
                static bool OnValueValidate(int value) => value >= 0;
                int OnValueCoerce(int value) => Math.Min(value, 10);
            }
            [GenerateAvaloniaStyledOwnerProperty<Gauge, int>("Value", 7)]
            [GenerateAvaloniaDirectOwnerProperty<Gauge, string>("Caption", "", "?")]
            public partial class Dial : Control { }
            """), new AvaloniaPropertyGenerator());
        Harness.AssertCompiles(compilation, run);

        var gauge = Harness.Load(compilation).GetType("Sample.Gauge", true)!;
        // Generated properties live in public static fields named after the property plus
        // "Property", for example ValueProperty for Value.
        AvaloniaProperty Property(string name) => (AvaloniaProperty)gauge.GetField(name + "Property")!.GetValue(null)!;
        Assert.Equal(5, ((StyledProperty<int>)Property("Value")).GetDefaultValue(gauge));
        Assert.Equal(Avalonia.Data.BindingMode.TwoWay, Property("Value").GetMetadata(gauge).DefaultBindingMode);
        // A field-level attribute takes its name from the field without the leading underscore and
        // its default from the initializer, so _Scale gives Scale with a default of 1.5.
        Assert.Equal(1.5, ((StyledProperty<double>)Property("Scale")).GetDefaultValue(gauge));
        // isReadOnly: true makes Text read-only, while the class-level Caption stays writable.
        Assert.True(Property("Text").IsReadOnly);
        Assert.False(Property("Caption").IsReadOnly);
        Assert.NotNull(gauge.GetField("Tapped2Event"));
        var dial = gauge.Assembly.GetType("Sample.Dial", true)!;
        // Dial's ValueProperty is the same object Gauge owns. Read for Dial its default is 7,
        // while Gauge keeps 5.
        Assert.Same(Property("Value"), dial.GetField("ValueProperty")!.GetValue(null));
        Assert.Equal(7, ((StyledProperty<int>)Property("Value")).GetDefaultValue(dial));
    }

    [Fact]
    public void Data_context_view_gets_its_constructors_and_view_model()
    {
        var (compilation, run) = Harness.Generate(Harness.Compile("""
            using Avalonia.Controls;
            using Platform.DependencyInjection;
            namespace Sample;
            public class MainViewModel { }
            public class DesignViewModel : MainViewModel { }
            [GenerateAvaloniaDataContext<MainViewModel, DesignViewModel>]
            public partial class MainView : UserControl { void InitializeComponent() { } }
            """), new AvaloniaDataContextGenerator());
        Harness.AssertCompiles(compilation, run);

        var view = Harness.Load(compilation).GetType("Sample.MainView", true)!;
        // The view gets a constructor that takes MainViewModel, plus ViewModel and
        // DesignTimeDataContext properties.
        Assert.NotNull(view.GetConstructor([view.Assembly.GetType("Sample.MainViewModel", true)!]));
        Assert.NotNull(view.GetProperty("ViewModel"));
        Assert.NotNull(view.GetProperty("DesignTimeDataContext"));
    }
}
