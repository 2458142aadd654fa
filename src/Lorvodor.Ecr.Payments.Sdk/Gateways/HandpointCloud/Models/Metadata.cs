/*
 * Five free-form strings sent as TransactionRequest.metadata. JsonProperty maps each PascalCase
 * property to a lowercase JSON name, so Metadata1 is written as metadata1.
 */
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models
{
    public class Metadata
    {
        [JsonProperty("metadata1")]
        public string Metadata1 { set; get; }

        [JsonProperty("metadata2")]
        public string Metadata2 { set; get; }

        [JsonProperty("metadata3")]
        public string Metadata3 { set; get; }

        [JsonProperty("metadata4")]
        public string Metadata4 { set; get; }

        [JsonProperty("metadata5")]
        public string Metadata5 { set; get; }
    }
}
