/*
 * Nested figures inside a payment status reply: amount, inserted, rest and not_returned as ints,
 * plus status and cancelled_by as text.
 */
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Models
{
    public class VnePaymentDetails
    {
        /// <summary>
        /// Each int property reads 0 when its key is missing from the JSON.
        /// </summary>
        [JsonProperty("amount")]
        public int Amount { get; set; }
        [JsonProperty("inserted")]
        public int Inserted { get; set; }
        [JsonProperty("rest")]
        public int Rest { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("not_returned")]
        public int NotReturned { get; set; }
        [JsonProperty("cancelled_by")]
        public string CancelledBy { get; set; }
    }
}
