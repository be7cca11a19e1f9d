/*
 * Turns bus messages to and from JSON text. A message is an envelope object: its "header" property
 * is written and read with System.Text.Json, and its optional "content" property holds a payload
 * made separately with Newtonsoft.Json. Callers encode a payload with EncodeContent and pass the
 * string to EncodeMessage, which splices it in as is. On receipt, DecodeMessage returns the header
 * and the raw content text, and DecodeContent turns that text into a typed object. Both serializer
 * configurations are built once in the constructor.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Platform.DependencyInjection;
using Platform.Logging;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;
using Platform.MessageBus.NewtonSoftConverters;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Platform.MessageBus
{
    [Transient(typeof(IMessageBusConverter))]
    public class MessageBusConverter : IMessageBusConverter
    {
        private readonly ILogger Logger;
        private readonly JsonSerializerSettings ContentSettings;
        private readonly System.Text.Json.JsonSerializerOptions HeaderSettings;

        public MessageBusConverter(ILoggerFactory loggerFactory, Platform.DependencyInjection.ITypeMapper typeResolver)
        {
            Logger = loggerFactory?.CreateLogger<MessageBusConverter>();
            // Header options write property names in camelCase and read them case-insensitively.
            // Properties holding their type's default are left out, numbers must be real JSON
            // numbers rather than quoted strings, and enums are written as camelCase strings while
            // integer values are still accepted on read.
            HeaderSettings = new System.Text.Json.JsonSerializerOptions
            {
                NumberHandling = JsonNumberHandling.Strict,
                PropertyNameCaseInsensitive = true,
                IgnoreReadOnlyProperties = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                WriteIndented = false,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                AllowTrailingCommas = false
            };
            HeaderSettings.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
            // Content settings write a $type name on every object so payloads can be rebuilt as
            // their concrete types, with names resolved through the KnownTypeBinder built from the
            // type mapper. Date strings are not turned into dates by the reader, so the date
            // converters below see the raw text.
            ContentSettings = new JsonSerializerSettings
            {
                Culture = System.Globalization.CultureInfo.InvariantCulture,
                PreserveReferencesHandling = PreserveReferencesHandling.None,
                TypeNameHandling = TypeNameHandling.Objects,
                Formatting = Formatting.None,
                DateParseHandling = DateParseHandling.None,
                NullValueHandling = NullValueHandling.Include,
                DefaultValueHandling = DefaultValueHandling.Include,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                SerializationBinder = new KnownTypeBinder(typeResolver),
                Converters = new Newtonsoft.Json.JsonConverter[]
                {
                    new Newtonsoft.Json.Converters.StringEnumConverter(),
                    new StringDictionaryConverter(),
                    new MultiPolygonConverter(),
                    new Implementation.NewtonSoftConverters.IPointConverter(),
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

        public string EncodeMessage(MessageHeader header, string content = default)
        {
            StringBuilder builder = new StringBuilder("{\"header\":");
            builder.Append(System.Text.Json.JsonSerializer.Serialize(header,HeaderSettings));

            // The content is appended unescaped, so it must already be a JSON value. Null or empty
            // content leaves the property out and gives {"header":{...}}.
            if (!string.IsNullOrEmpty(content))
            {
                builder.Append(",\"content\":");
                builder.Append(content);
            }

            builder.Append("}");

            string message = builder.ToString();
            Logger.Trace("Encode Message", message);
            return message;
        }

        public MessageHeader DecodeMessage(string message, out string content)
        {
            Logger.Trace("Decode Message", message);

            JsonDocument document = JsonDocument.Parse(message);
            JsonElement contentElement;
            // A missing content property gives null content, while a missing header property makes
            // GetProperty throw KeyNotFoundException.
            content = document.RootElement.TryGetProperty("content", out contentElement) ? contentElement.GetRawText() : null;
            JsonElement headerElement = document.RootElement.GetProperty("header");
            MessageHeader header = System.Text.Json.JsonSerializer.Deserialize<MessageHeader>(headerElement.GetRawText(),HeaderSettings);

            return header;
        }

        public string EncodeContent<T>(T content)
        {
            // A default value is not serialized. For an int payload of 0 this returns null,
            // EncodeMessage then omits content, and DecodeContent<int> of that null gives back 0.
            if (!EqualityComparer<T>.Default.Equals(content, default(T)))
            {
                return JsonConvert.SerializeObject(content, ContentSettings);
            }
            return null;
        }

        public T DecodeContent<T>(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return default;
            }
            return JsonConvert.DeserializeObject<T>(content, ContentSettings);
        }
    }
}
