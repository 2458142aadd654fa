using Newtonsoft.Json;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers.Converters
{
    /// <summary>
    /// Writes an enum as its number and reads it back from a number or a numeric string.
    /// </summary>
    public class IntEnumConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (Nullable.GetUnderlyingType(objectType) ?? objectType).IsEnum;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var enumType = Nullable.GetUnderlyingType(objectType) ?? objectType;
            return Enum.ToObject(enumType, Convert.ToInt32(reader.Value));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(Convert.ToInt32(value));
        }
    }
}
