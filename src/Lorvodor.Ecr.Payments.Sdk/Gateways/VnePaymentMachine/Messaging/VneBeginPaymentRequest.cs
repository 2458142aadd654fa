/*
 * Request message that starts a payment of a given amount. The client serializes it to JSON under
 * the keys shown, and the constructor fixes the command.
 */
using Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Converters;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Messaging
{
    public class VneBeginPaymentRequest
    {
        public VneBeginPaymentRequest()
        {
            // The setter is private, so every instance built in code sends the payment command.
            Command = VnePaymentCommand.PaymentRequest;
        }

        [JsonProperty("tipo")]
        [JsonConverter(typeof(IntEnumConverter))]
        public VnePaymentCommand Command { get; private set; }

        [JsonProperty("importo")]
        public int Amount { get; set; }

        [JsonProperty("opName")]
        public string OperatorName { get; set; }

        [JsonProperty("operatore")]
        public string OperatorId { get; set; }

        [JsonProperty("refundable")]
        [JsonConverter(typeof(NullableBoolToIntConverter))]
        public bool? Refundable { get; set; }

        [JsonProperty("credit_card")]
        [JsonConverter(typeof(NullableBoolToIntConverter))]
        public bool? CreditCard { get; set; }

        /// <summary>
        /// Sent in the request body, but MaskSecrets replaces its value in log output.
        /// </summary>
        [JsonProperty("authKey")]
        public string AuthKey { get; set; }
    }
}
