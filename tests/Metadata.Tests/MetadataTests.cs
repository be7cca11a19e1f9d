/*
 * Builds a service provider the way a program would, registering the metadata, reflection, change
 * tracker, services and signals modules plus metadata entities for Order and Line, then runs the
 * start-up initializers that build the metadata service. The tests read the resulting metadata for
 * keys, properties, the Order-to-Line navigation and a read-only property. They also drive the
 * change tracker through attach, set, cascading delete and a delete blocked by a Restrict rule.
 * StartAsync takes an optional callback that can add or replace registrations before the provider
 * is built.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform;
using Platform.ChangeTracker;
using Platform.ChangeTracker.Signals;
using Platform.Hosting;
using Platform.Logging;
using Platform.Metadata;
using Platform.Metadata.Models;
using Platform.Signals;

namespace Metadata.Tests;

/// <summary>
/// Order and Line form a one-to-many pair: Line carries the OrderId key and an Order reference,
/// Order holds the Lines list, and the metadata is expected to find exactly one navigation between
/// them.
/// </summary>
public class Order
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public List<Line> Lines { get; set; } = [];
}

public class Line
{
    public Guid Id { get; set; }
    public Guid OrderId { get; set; }
    public Order? Order { get; set; }
    public string Text { get; set; } = "";
}

public class Tag
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Display has only a getter, which the read-only property test relies on.
    /// </summary>
    public string Display => "#" + Name;
}

/// <summary>
/// The parts' own registration path: 049, 062, 053 and 025's generated Modules, the entities' metadata as a program
/// registers it, and the start-up initializer that builds the metadata service.
/// </summary>
public class MetadataTests
{
    private static async Task<IServiceProvider> StartAsync(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection().AddLogging();
        var configuration = new ConfigurationBuilder().Build();
        Platform.Metadata.Module.ConfigureServices(services, configuration);
        Platform.Metadata.Reflection.Module.ConfigureServices(services, configuration);
        Platform.ChangeTracker.Module.ConfigureServices(services, configuration);
        Platform.Services.Module.ConfigureServices(services, configuration);
        Platform.Signals.Module.ConfigureServices(services, configuration);
        // What the host's logging adds (002 AddHostLogging) and the signals log through.
        services.AddSingleton(typeof(IBulkLogger<>), typeof(BulkLogger<>));
        services.AddSingleton<IMetadataEntity, MetadataEntity<Order>>();
        services.AddSingleton<IMetadataEntity, MetadataEntity<Line>>();
        // configure runs after the default registrations, so it can remove or add metadata
        // entities before the provider is built.
        configure?.Invoke(services);
        var provider = services.BuildServiceProvider();
        // The static ServiceHost gets this provider before the initializers run, and each
        // StartAsync call replaces it.
        ServiceHost.SetProvider(provider);
        await provider.RunInitializersAsync();
        return provider;
    }

    [Fact]
    public async Task MetadataService_DescribesTheEntities_TheirKeysAndTheNavigationBetweenThem()
    {
        var metadata = (await StartAsync()).GetRequiredService<IMetadataService>();

        var line = metadata.GetMetadata<Line>();
        Assert.Equal("Lines", line.TableName);
        // Properties keeps declaration order and includes the Order navigation property.
        Assert.Equal(["Id", "OrderId", "Order", "Text"], line.Properties.Keys);
        Assert.Equal("Id", Assert.Single(line.KeyProperties).PropertyName);
        var navigation = Assert.Single(metadata.Navigations.Values);
        // The expected name reads as the principal table Orders, the dependent table Lines and the
        // key OrderId, joined by underscores.
        Assert.Equal("Orders_Lines_OrderId", navigation.Name);
        Assert.Same(metadata.GetMetadata<Order>(), navigation.PrincipalEntity);
        // With no other setting the delete action is Cascade; the restrict test overrides exactly
        // this value.
        Assert.Equal(MetadataNavigationCascadeAction.Cascade, navigation.DeleteAction);
    }

    [Fact]
    public async Task MetadataService_DescribesAnEntityWithAReadOnlyProperty()
    {
        var metadata = (await StartAsync(s => s.AddSingleton<IMetadataEntity, MetadataEntity<Tag>>())).GetRequiredService<IMetadataService>();

        var display = metadata.GetMetadata<Tag>().Properties[nameof(Tag.Display)];
        Assert.True(display.IsReadOnlyProperty);
        Assert.Equal("#a", display.GetValue(new Tag { Name = "a" }));
    }

    [Fact]
    public async Task ChangeTracker_ReportsAChangedValue_RaisesItsSignal_AndCascadesADelete()
    {
        var context = (await StartAsync()).GetRequiredService<IEntityContext>();
        var order = new Order { Id = Guid.NewGuid(), Name = "first" };
        var line = new Line { Id = Guid.NewGuid(), OrderId = order.Id, Text = "one" };
        context.Attach(order);
        var entry = context.Attach(line);
        // Attaching the line after the order fills line.Order with the tracked order instance.
        Assert.Same(order, line.Order);
        var signals = new List<EntityChangedSignal>();
        // The subscription exists before SetValue so its signal is recorded; using disposes it
        // when the test ends.
        using var subscription = SignalHost.Subscribe<EntityChangedSignal>((_, signal) => signals.Add(signal));

        // SetValue reports true for a real change; the line's entry turns Changed and is the only
        // entry GetChanges returns, as the order was not modified.
        Assert.True(entry.SetValue(nameof(Line.Text), "two"));

        Assert.Equal(EntityEntryState.Changed, entry.State);
        Assert.True(entry.HasChanges());
        Assert.Same(entry, Assert.Single(context.GetChanges()));
        Assert.Contains(signals, s => s.EntityEntry == entry && s.PropertyNames.Contains(nameof(Line.Text)));

        // Deleting the order cascades, so the attached line's entry turns Deleted too.
        context.Delete(order);
        Assert.Equal(EntityEntryState.Deleted, entry.State);
    }

    [Fact]
    public async Task ChangeTracker_DeleteThatFailsValidation_LeavesTheUntrackedGraphUntracked()
    {
        var context = (await StartAsync(s =>
        {
            // The default Line registration is removed so that only the restricting subclass
            // describes Line.
            s.Remove(s.Single(d => d.ImplementationType == typeof(MetadataEntity<Line>)));
            s.AddSingleton<IMetadataEntity, RestrictedLineMetadata>();
        })).GetRequiredService<IEntityContext>();
        var order = new Order { Id = Guid.NewGuid() };
        // Order and line are linked only in memory; nothing is attached before the delete.
        order.Lines.Add(new Line { Id = Guid.NewGuid(), OrderId = order.Id, Order = order });

        // Restrict makes the delete throw, and afterwards the context must hold no entries from
        // the graph at all.
        Assert.Throws<InvalidOperationException>(() => context.Delete(order));

        Assert.Empty(context.GetEntries());
    }

    /// <summary>Lines whose order may not be deleted while they exist.</summary>
    private class RestrictedLineMetadata : MetadataEntity<Line>
    {
        protected override void CreateNavigations()
        {
            // After the base creates the navigations, each one in the shared metadata service is
            // rewritten with DeleteAction Restrict; ToList copies the values first because the
            // loop writes back into the same dictionary.
            base.CreateNavigations();
            foreach (var navigation in MetadataService.Navigations.Values.ToList())
                MetadataService.Navigations[navigation.Name] = navigation with { DeleteAction = MetadataNavigationCascadeAction.Restrict };
        }
    }
}
