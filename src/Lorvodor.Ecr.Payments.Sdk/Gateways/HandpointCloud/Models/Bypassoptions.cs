/*
 * Signature and PIN bypass flags sent as TransactionRequest.bypassOptions. The sale and reversal
 * requests leave them unset.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models
{
    public class Bypassoptions
    {
        public bool signatureBypass { get; set; }
        public bool pinBypass { get; set; }
    }
}
