/*
 * Request that starts a refund of an earlier transaction, named by its id and sent with the
 * operator's name.
 */
using Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Converters;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Messaging
{
    public class VneBeginRefundRequest
    {
        public VneBeginRefundRequest()
        {
            Command = VnePaymentCommand.Refund;
        }

        [JsonProperty("tipo")]
        [JsonConverter(typeof(IntEnumConverter))]
        public VnePaymentCommand Command { get; private set; }

        /// <summary>
        /// Uses the same id key that VneBeginPaymentResponse reads its transaction id from.
        /// </summary>
        [JsonProperty("id")]
        public string UniqueTransactionId { get; set; }

        [JsonProperty("opName")]
        public string OperatorName { get; set; }
    }
}
