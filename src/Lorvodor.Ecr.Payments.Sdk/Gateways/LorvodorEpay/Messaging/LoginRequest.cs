/*
 * Holds the three values of a JSON login message, each written under the camel-case key given in
 * its JsonProperty attribute.
 */
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging
{
    public class LoginRequest
    {
        [JsonProperty("apiKey")]
        public string ApiKey { get; set; }

        [JsonProperty("slaveDeviceId")]
        public string SlaveDeviceId { get; set; }

        [JsonProperty("connectMasterId")]
        public string ConnectMasterId { get; set; }
    }
}
