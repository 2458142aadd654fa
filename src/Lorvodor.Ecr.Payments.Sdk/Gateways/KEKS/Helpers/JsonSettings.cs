/*
 * Builds one shared Newtonsoft.Json settings object on first access and returns that same instance
 * afterwards, so all serializers made from it share one set of rules.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.KEKS.Helpers
{
    internal static class JsonSettings
    {
        private static JsonSerializerSettings settings;

        public static JsonSerializerSettings SerializerSettings
        {
            get
            {
                if (settings == null)
                {
                    settings = new JsonSerializerSettings();
                    settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
                    settings.NullValueHandling = NullValueHandling.Ignore;
                    // DateTime values are written and read as milliseconds since the Unix epoch,
                    // using the converter in this namespace.
                    settings.Converters.Add(new UnixTimestampConverter());
                }

                return settings;
            }
        }
    }
}
