/*
 * Wraps a message header and its content in one JSON envelope of the form
 * {"header":...,"content":...}, and reads that envelope back. Headers go through System.Text.Json
 * with camelCase names and string enums, while content goes through Newtonsoft.Json with embedded
 * type names resolved by the type mapper and a set of custom converters. On the way out, content
 * is first turned into a JSON string by EncodeContent and then spliced into the envelope by
 * EncodeMessage. On the way in, DecodeMessage returns the header plus the raw content text, which
 * DecodeContent then turns into an object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Logging;
using Platform.MessageBus.Models;
using Platform.MessageBus.Implementation.NewtonSoftConverters;
using Newtonsoft.Json;

namespace Platform.MessageBus.Implementation
{
    /// <summary>
    /// Class MessageBusConverter
    /// Implements <see cref="Platform.MessageBus.IMessageBusConverter" />
    /// </summary>
    /// <seealso cref="Platform.MessageBus.IMessageBusConverter" />
    [Transient(new Type[] { typeof(IMessageBusConverter) })]
    public class MessageBusConverter : IMessageBusConverter
    {
        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger Logger;

        /// <summary>
        /// The content serialization settings
        /// </summary>
        private readonly JsonSerializerSettings ContentSettings;

        /// <summary>
        /// The header serialization settings
        /// </summary>
        private readonly JsonSerializerOptions HeaderSettings;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageBusConverter" /> class.
        /// </summary>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <param name="typeResolver">The type resolver.</param>
        public MessageBusConverter(ILoggerFactory loggerFactory, ITypeMapper typeResolver)
        {
            // The logger is created only when a factory is given, so Logger stays null when
            // loggerFactory is null.
            Logger = loggerFactory?.CreateLogger<MessageBusConverter>();

            // Header options: numbers written as JSON strings are rejected, property names match
            // regardless of case on read, and properties holding default values are left out on
            // write.
            HeaderSettings = new JsonSerializerOptions()
            {
                NumberHandling = JsonNumberHandling.Strict,
                PropertyNameCaseInsensitive = true,
                IgnoreReadOnlyProperties = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                WriteIndented = false,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                AllowTrailingCommas = false
            };
            // Enums are written as camelCase strings, and the true argument still lets integer
            // enum values be read.
            HeaderSettings.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));

            // Content settings: $id/$ref markers let shared or cyclic references round-trip. $type
            // is written only when the runtime type differs from the declared type, and the
            // KnownTypeBinder maps those names through the type mapper. Default values are omitted
            // on write and populated on read.
            ContentSettings = new JsonSerializerSettings()
            {
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Formatting.None,
                DateParseHandling = DateParseHandling.None,
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                SerializationBinder = new KnownTypeBinder(typeResolver),
                Converters = new Newtonsoft.Json.JsonConverter[]
                {
                    new Newtonsoft.Json.Converters.StringEnumConverter(new Newtonsoft.Json.Serialization.DefaultNamingStrategy(), false),
                    new StringDictionaryConverter(),
                    new MultiPolygonConverter(),
                    new PointConverter(),
                    new DateTimeConverter(),
                    new DateTimeOffsetConverter(),
                    new TimespanConverter(),
                    new NullableDateTimeConverter(),
                    new NullableDateTimeOffsetConverter(),
                    new NullableTimespanConverter(),
                    new HashSetConverter(),
                    new QueryableConverter()
                }
            };
        }

        /// <summary>
        /// Encodes the message.
        /// </summary>
        /// <param name="header">The header.</param>
        /// <param name="content">The content.</param>
        /// <returns>System.String.</returns>
        public string EncodeMessage(MessageHeader header, string content = null)
        {
            // Content is appended as raw text with no escaping, so it must already be valid JSON,
            // such as EncodeContent output. For example, content {"x":1} yields
            // {"header":{...},"content":{"x":1}}.
            var builder = new StringBuilder("{\"header\":");
            builder.Append(System.Text.Json.JsonSerializer.Serialize(header, HeaderSettings));
            // Null or empty content leaves out the content property entirely, so DecodeMessage
            // later reports null content.
            if(!string.IsNullOrEmpty(content))
            {
                builder.Append(",\"content\":");
                builder.Append(content);
            }
            builder.Append("}");
            var message = builder.ToString();
            Logger.Trace("Encode Message", message);
            return message;
        }

        /// <summary>
        /// Decodes the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="content">The packet content.</param>
        /// <returns>MessageHeader.</returns>
        public MessageHeader DecodeMessage(string message, out string content)
        {
            Logger.Trace("Decode Message", message);
            // JsonDocument.Parse throws JsonException on malformed text.
            var root = JsonDocument.Parse(message);
            // GetRawText returns the original JSON of the content, so DecodeContent can
            // deserialize it with the Newtonsoft settings without touching the header.
            content = root.RootElement.TryGetProperty("content", out var contentElement)
                           ? contentElement.GetRawText()
                           : null;
            // GetProperty throws KeyNotFoundException when the envelope has no header.
            var headerElement = root.RootElement.GetProperty("header");
            return System.Text.Json.JsonSerializer.Deserialize<MessageHeader>(headerElement.GetRawText(), HeaderSettings);
        }

        /// <summary>
        /// Encodes the content.
        /// </summary>
        /// <typeparam name="T">The type of the content.</typeparam>
        /// <param name="content">The content.</param>
        /// <returns>System.String.</returns>
        public string EncodeContent<T>(T content)
        {
            // For value types the default counts as "no content" too. EncodeContent(0) returns
            // null, the envelope omits content, and DecodeContent<int> returns 0 again, so the
            // value still round-trips.
            if (!EqualityComparer<T>.Default.Equals(content, default(T)))
            {
                return JsonConvert.SerializeObject(content, ContentSettings);
            }
            return null;
        }

        /// <summary>
        /// Decodes the content.
        /// </summary>
        /// <typeparam name="T">The type of the content.</typeparam>
        /// <param name="content">The body.</param>
        /// <returns>T.</returns>
        public T DecodeContent<T>(string content)
        {
            // Mirrors EncodeContent: null or empty text yields default(T), which is null for
            // reference types.
            if(string.IsNullOrEmpty(content))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(content, ContentSettings);
        }
    }
}
