/*
 * Reply to a pending-payment cancellation, carrying the request status and the payment status as
 * numbers.
 */
using Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Converters;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Messaging
{
    public class VneDeletePendingPaymentResponse
    {
        public VneDeletePendingPaymentResponse()
        {
            Command = VnePaymentCommand.DeletePendingPayment;
        }

        [JsonProperty("tipo")]
        [JsonConverter(typeof(IntEnumConverter))]
        public VnePaymentCommand Command { get; private set; }

        /// <summary>
        /// Unlike the other replies, this type reads no mess error code. Both ints stay 0 when
        /// missing from the JSON.
        /// </summary>
        [JsonProperty("req_status")]
        public int RequestStatus { get; set; }

        [JsonProperty("payment_status")]
        public int PaymentStatus { get; set; }
    }
}
