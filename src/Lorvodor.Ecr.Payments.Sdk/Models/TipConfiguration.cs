/*
 * Holds tip options under lower-camel JSON names: preset amounts and percents as integer arrays,
 * plus flags for custom entries, skipping, confirmation and asking first.
 */
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class TipConfiguration
    {
        /// <summary>
        /// Stays null when the key is absent from the JSON, since no initializer sets it.
        /// </summary>
        [JsonProperty("amounts")]
        public int[] Amounts { get; set; }

        [JsonProperty("percents")]
        public int[] Percents { get; set; }

        [JsonProperty("customAmount")]
        public bool CustomAmount { get; set; }

        [JsonProperty("customPercent")]
        public bool CustomPercent { get; set; }

        [JsonProperty("allowSkip")]
        public bool AllowSkip { get; set; }

        [JsonProperty("amountConfirmation")]
        public bool AmountConfirmation { get; set; }

        [JsonProperty("askBeforeOptions")]
        public bool AskBeforeOptions { get; set; }
    }
}
