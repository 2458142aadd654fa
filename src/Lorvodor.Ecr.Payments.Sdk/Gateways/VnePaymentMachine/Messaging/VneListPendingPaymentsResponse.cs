/*
 * Reply listing pending payments, with a count and the entries read as a string-to-string map.
 */
using Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Converters;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Messaging
{
    public class VneListPendingPaymentsResponse
    {
        public VneListPendingPaymentsResponse()
        {
            Command = VnePaymentCommand.ListPendingPayments;
        }

        [JsonProperty("tipo")]
        [JsonConverter(typeof(IntEnumConverter))]
        public VnePaymentCommand Command { get; private set; }

        /// <summary>
        /// Taken from list_length as sent; it is not derived from PendingList.
        /// </summary>
        [JsonProperty("list_length")]
        public int ListLength { get; set; }

        /// <summary>
        /// Null when pending_list is absent from the reply.
        /// </summary>
        [JsonProperty("pending_list")]
        public Dictionary<string, string> PendingList { get; set; }
    }
}
