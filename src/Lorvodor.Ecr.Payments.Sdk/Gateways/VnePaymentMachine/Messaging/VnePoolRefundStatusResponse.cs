/*
 * Reply to a refund status query, with the refund status as text, the refunded and still-to-refund
 * figures as ints, and an optional error code.
 */
using Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Converters;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Messaging
{
    public class VnePoolRefundStatusResponse
    {
        public VnePoolRefundStatusResponse()
        {
            Command = VnePaymentCommand.PoolRefundStatus;
        }

        [JsonProperty("tipo")]
        [JsonConverter(typeof(IntEnumConverter))]
        public VnePaymentCommand Command { get; private set; }

        [JsonProperty("req_status")]
        public int RequestStatus { get; set; }

        [JsonProperty("id")]
        public string UniqueTransactionId { get; set; }

        /// <summary>
        /// Text, unlike the integer status fields in the other replies.
        /// </summary>
        [JsonProperty("refund_status")]
        public string RefundStatus { get; set; }

        /// <summary>
        /// Refunded and ToRefund read 0 when their keys are absent.
        /// </summary>
        [JsonProperty("refunded")]
        public int Refunded { get; set; }

        [JsonProperty("toRefund")]
        public int ToRefund { get; set; }

        [JsonProperty("mess")]
        public int? ErrorCode { get; set; }
    }
}
