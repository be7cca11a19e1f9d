using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Platform.MessageBus.Implementation.JsonConverters
{
    /// <summary>
    /// Claims every class type, so any class not handled by an earlier converter in the options is
    /// read as null and written as null.
    /// </summary>
    public class ObjectConverter : JsonConverter<object>
    {
        public override bool CanConvert(Type typeToConvert)
        {
            return typeToConvert.IsClass;
        }

        public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            reader.Skip();
            return null;
        }

        public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
        {
            writer.WriteNullValue();
        }

        private Dictionary<object, int> Objects;
    }
}
