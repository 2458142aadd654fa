/*
 * Reply to a payment status query: request and payment status codes, the transaction id, a nested
 * VnePaymentDetails object, and an optional error code.
 */
using Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Converters;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Messaging
{
    public class VnePoolPaymentStatusResponse
    {
        public VnePoolPaymentStatusResponse()
        {
            Command = VnePaymentCommand.PoolPaymentStatus;
        }

        [JsonProperty("tipo")]
        [JsonConverter(typeof(IntEnumConverter))]
        public VnePaymentCommand Command { get; private set; }

        [JsonProperty("req_status")]
        public int RequestStatus { get; set; }

        [JsonProperty("id")]
        public string UniqueTransactionId { get; set; }

        [JsonProperty("payment_status")]
        public int PaymentStatus { get; set; }

        /// <summary>
        /// Null when the reply has no payment_details object.
        /// </summary>
        [JsonProperty("payment_details")]
        public VnePaymentDetails PaymentDetails { get; set; }

        /// <summary>
        /// Null when mess is missing from the reply.
        /// </summary>
        [JsonProperty("mess")]
        public int? ErrorCode { get; set; }
    }
}
