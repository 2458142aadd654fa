using Newtonsoft.Json;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers.Converters
{
    /// <summary>
    /// Writes a bool? as 1, 0 or null and reads it back from a number, a numeric string or a bool.
    /// </summary>
    public class NullableBoolToIntConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(bool?) || objectType == typeof(bool);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            if (reader.TokenType == JsonToken.Boolean) return (bool)reader.Value;
            return Convert.ToInt32(reader.Value) != 0;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null) writer.WriteNull();
            else writer.WriteValue((bool)value ? 1 : 0);
        }
    }
}
