using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.KEKS.Helpers
{
    public class UnixTimestampConverter : DateTimeConverterBase
    {
        static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Writes the JSON representation of the object.
        /// </summary>
        /// <param name="writer">The <see cref="JsonWriter" /> to write to.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The calling serializer.</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Written unquoted as milliseconds since the Unix epoch, e.g. 1970-01-01 00:00:01 UTC
            // becomes 1000.
            writer.WriteRawValue(UnixTimestampFromDateTime((DateTime)value).ToString());
        }

        /// <summary>
        /// Reads the JSON representation of the object.
        /// </summary>
        /// <param name="reader">The <see cref="JsonReader" /> to read from.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer">The calling serializer.</param>
        /// <returns>The object value.</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null reads back as the epoch rather than null; the cast expects an integer
            // token.
            return reader.Value == null ? _epoch : TimeFromUnixTimestamp((long)reader.Value);
        }

        private static DateTime TimeFromUnixTimestamp(long unixTimestamp)
        {
            return _epoch.AddMilliseconds(unixTimestamp);
        }

        public static long UnixTimestampFromDateTime(DateTime date)
        {
            // Unspecified-kind dates are treated as local time here; the cast below truncates
            // sub-millisecond fractions.
            TimeSpan span = (date.ToUniversalTime() - UnixTimestampConverter._epoch);
            return (long)span.TotalMilliseconds;
        }
    }
}
