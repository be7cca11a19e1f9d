/*
 * Checks the message bus converter that the module registers: the shape of the message JSON, type
 * naming of content, and geometry as WKT. CreateConverter registers logging plus the module's
 * services with an empty configuration and resolves IMessageBusConverter from a fresh provider on
 * each call.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using Platform.DependencyInjection;
using Platform.MessageBus;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;

namespace MessageBus.Tests;

public class ConverterTests
{
    private static IMessageBusConverter CreateConverter()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        Platform.MessageBus.Module.ConfigureServices(services, new ConfigurationBuilder().Build());
        return services.BuildServiceProvider().GetRequiredService<IMessageBusConverter>();
    }

    [Fact]
    public void Message_CarriesACamelCaseHeaderAndContentNamedByTheTypeMapper()
    {
        // The type name "item" for Item is registered before the converter is created, and encoded
        // content then carries it as "$type".
        TypeMapper.Add<Item, Item>("item");
        var converter = CreateConverter();
        var header = new MessageHeader { From = "a", Topic = "Echo", Subject = "Item", Type = MessageType.Event };

        // The content is encoded as object, so the type name is written; DecodeContent<object>
        // later uses it to rebuild an Item.
        var json = converter.EncodeMessage(header, converter.EncodeContent<object>(new Item { Text = "x", Tag = "t" }));
        var decoded = converter.DecodeMessage(json, out var content);

        // The header comes first with camelCase names, and the message type enum is written as the
        // lowercase string "event".
        Assert.StartsWith("{\"header\":{\"from\":\"a\",\"topic\":\"Echo\",\"subject\":\"Item\",\"type\":\"event\"", json);
        Assert.Contains("\"$type\":\"item\"", content);
        Assert.Equal(MessageType.Event, decoded.Type);
        Assert.Equal("x", Assert.IsType<Item>(converter.DecodeContent<object>(content)).Text);
    }

    [Fact]
    public void Content_OfAnUnknownTypeIsRefused_AndGeometryTravelsAsWkt()
    {
        var converter = CreateConverter();

        // An assembly-qualified $type that cannot be resolved throws JsonSerializationException
        // instead of producing an object.
        Assert.Throws<JsonSerializationException>(() => converter.DecodeContent<object>("{\"$type\":\"Nowhere.Missing, Nowhere\"}"));
        var point = converter.EncodeContent(new Point(1, 2));
        // A Point is encoded as a JSON string holding its WKT; for example, Point(1, 2) becomes
        // "POINT (1 2)".
        Assert.Equal("\"POINT (1 2)\"", point);
        Assert.Equal(new Point(1, 2), converter.DecodeContent<Point>(point));
    }
}
