/*
 * Two strings sent under TransactionRequest.moneyRemittanceOptions. Authorize and
 * CancelTransaction leave them unset.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models
{
    public class Moneyremittanceoptions
    {
        public string fullName { get; set; }
        public string countryCode { get; set; }
    }
}
