/*
 * Reply to a payment request. The command defaults to the payment command and is replaced when the
 * reply carries tipo.
 */
using Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Converters;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Messaging
{
    public class VneBeginPaymentResponse
    {
        public VneBeginPaymentResponse()
        {
            Command = VnePaymentCommand.PaymentRequest;
        }

        [JsonProperty("tipo")]
        [JsonConverter(typeof(IntEnumConverter))]
        public VnePaymentCommand Command { get; private set; }

        /// <summary>
        /// Read from the key import, which differs from the request's importo.
        /// </summary>
        [JsonProperty("import")]
        public int Amount { get; set; }

        [JsonProperty("req_status")]
        public int RequestStatus { get; set; }

        [JsonProperty("id")]
        public string UniqueTransactionId { get; set; }

        /// <summary>
        /// Null when the reply has no mess value.
        /// </summary>
        [JsonProperty("mess")]
        public int? ErrorCode { get; set; }
    }
}
