/*
 * Checks that the server-sent-event serializer, built from the same module registrations the
 * program uses, writes one self-referencing object two ways. In the flat format, the expected text
 * has no Count, which is left at zero, and no Next, which points back at the node. In the
 * recursive format, the cycle becomes an $id and $ref pair. Shape goes out with a mapped
 * discriminator, and the flat text must read back into a Circle with the enum value restored.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.ServerSentEvents;

namespace ServerSentEvents.Tests;

public abstract class Shape
{
}

public class Circle : Shape
{
    public int Radius { get; set; }
}

public class Node
{
    public string? Name { get; set; }
    public EntityChangeState State { get; set; }
    public int Count { get; set; }
    public Shape? Shape { get; set; }
    public Node? Next { get; set; }
}

public class SerializerTests
{
    [Fact]
    public void Serializer_writes_flat_or_recursive_json_with_enum_names_and_mapped_types()
    {
        // The expected flat text depends on this name: Shape values of type Circle carry
        // "$type":"circle".
        TypeMapper.Add<Circle, Shape>("circle");
        var services = new ServiceCollection().AddLogging();
        var configuration = new ConfigurationBuilder().Build();
        Platform.Services.Module.ConfigureServices(services, configuration);
        Platform.ServerSentEvents.Serialization.Module.ConfigureServices(services, configuration);
        Platform.DependencyInjection.ServiceCollectionExtensions.AddTypeMapper(services);
        using var provider = services.BuildServiceProvider();
        var serializer = provider.GetRequiredService<IServerSentEventSerializer>();
        var node = new Node { Name = "a", State = EntityChangeState.Modified, Shape = new Circle { Radius = 2 } };
        // This makes the node refer to itself. The recursive output must mark the root as $id "1"
        // and write Next as {"$ref":"1"}.
        node.Next = node;

        string Text(ServerSentEventSubscriptionFormat format)
        {
            // The serializer returns a disposable buffer, so the text is decoded as UTF-8 before
            // the buffer is disposed.
            using var buffer = serializer.Serialize(node, format);
            return Encoding.UTF8.GetString(buffer.Memory.Span);
        }
        var flat = Text(ServerSentEventSubscriptionFormat.Flat);
        var recursive = Text(ServerSentEventSubscriptionFormat.Recursive);

        Assert.Equal("{\"Name\":\"a\",\"State\":\"Modified\",\"Shape\":{\"$type\":\"circle\",\"Radius\":2}}", flat);
        Assert.StartsWith("{\"$id\":\"1\"", recursive);
        Assert.Contains("\"Next\":{\"$ref\":\"1\"}", recursive);
        // Reading the flat text back checks both paths: the discriminator picks Circle, and the
        // enum name "Modified" parses back to its value.
        var back = serializer.Deserialize<Node>(flat, ServerSentEventSubscriptionFormat.Flat);
        Assert.Equal(2, Assert.IsType<Circle>(back.Shape).Radius);
        Assert.Equal(EntityChangeState.Modified, back.State);
    }
}
