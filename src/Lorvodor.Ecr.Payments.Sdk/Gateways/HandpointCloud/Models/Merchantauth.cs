/*
 * Merchant authorization entries sent as an array under TransactionRequest.merchantAuth. The
 * gateway's sale and reversal requests leave this array unset.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models
{
    public class Merchantauth
    {
        public string acquirer { get; set; }
        public string mid { get; set; }
        public string tid { get; set; }
        public string mcc { get; set; }
        public string externalId { get; set; }
    }
}
