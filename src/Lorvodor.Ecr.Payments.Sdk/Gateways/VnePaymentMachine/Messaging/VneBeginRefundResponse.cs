/*
 * Reply to a refund request: the command, a numeric request status, and an optional error code
 * under mess.
 */
using Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Converters;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Messaging
{
    public class VneBeginRefundResponse
    {
        public VneBeginRefundResponse()
        {
            Command = VnePaymentCommand.Refund;
        }

        [JsonProperty("tipo")]
        [JsonConverter(typeof(IntEnumConverter))]
        public VnePaymentCommand Command { get; private set; }

        [JsonProperty("req_status")]
        public int RequestStatus { get; set; }

        /// <summary>
        /// Null when mess is absent from the reply.
        /// </summary>
        [JsonProperty("mess")]
        public int? ErrorCode { get; set; }
    }
}
