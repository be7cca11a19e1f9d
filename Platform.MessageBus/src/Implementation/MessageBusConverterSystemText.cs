/*
 * Encodes bus messages to UTF-8 JSON bytes and decodes them with System.Text.Json. The constructor
 * builds one shared JsonSerializerOptions with the custom converters for enums, time values and
 * geometries, and every encode and decode call uses it. A received buffer can be read twice: once
 * as an untyped Message to get its header, and once as Message<T> to get its typed content.
 */
using Microsoft.Extensions.Logging;
using Platform.Abstract;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Data;
using Platform.MessageBus.Implementation.JsonConverters;
using Platform.MessageBus.Models;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Platform.MessageBus.Implementation
{
    public class MessageBusConverterSystemText : IMessageBusConverter
    {
        public MessageBusConverterSystemText(ILoggerFactory loggerFactory, IKnownTypeResolver typeResolver)
        {
            // When no factory is given, Logger is null.
            Logger = loggerFactory != null ? loggerFactory.CreateLogger<MessageBusConverter>() : null;            
            Options = new JsonSerializerOptions();
            Options.AllowTrailingCommas = true;
            // Null properties are left out when writing and skipped when reading.
            Options.IgnoreNullValues = true;
            Options.PropertyNameCaseInsensitive = true;
            // With no naming policy, property names are written exactly as declared, and reading
            // matches them without regard to case.
            Options.PropertyNamingPolicy = null;
            Options.ReadCommentHandling = JsonCommentHandling.Skip;
            Options.WriteIndented = false;
            // System.Text.Json uses the first converter in this list whose CanConvert accepts a
            // type. ObjectConverter accepts every class, so it is added last, and any converter
            // added after it would never be used for class types.
            Options.Converters.Add(new JsonStringEnumConverter());
            Options.Converters.Add(new TimeSpanConverter());
            Options.Converters.Add(new DateTimeConverter());
            Options.Converters.Add(new PointConverter());
            Options.Converters.Add(new MultiPolygonConverter());
            Options.Converters.Add(new DateTimeOffsetConverter());
            Options.Converters.Add(new ObjectConverter());            
        }

        public byte[] EncodeMessage(Message message)
        {
            return JsonSerializer.SerializeToUtf8Bytes(message, Options);
        }

        public byte[] EncodeMessage<T>(Message<T> message)
        {
            return JsonSerializer.SerializeToUtf8Bytes(message, Options);
        }

        /// <summary>
        /// Only the first size bytes of data are parsed, so a pooled buffer longer than the message
        /// can be passed. A literal null payload gives a null header.
        /// </summary>
        public MessageHeader DecodeHeader(byte[] data, int size)
        {
            Message result = JsonSerializer.Deserialize<Message>(new ReadOnlySpan<byte>(data, 0, size), Options);

            return result?.Header;
        }

        /// <summary>
        /// Parses the same byte range as Message&lt;T&gt; and returns only Content, dropping the
        /// header.
        /// </summary>
        public T DecodeMessage<T>(byte[] data, int size)
        {
            Message<T> result = JsonSerializer.Deserialize<Message<T>>(new ReadOnlySpan<byte>(data, 0, size), Options);

            return result.Content;
        }

        private readonly ILogger Logger;
        private readonly JsonSerializerOptions Options;
    }
}
