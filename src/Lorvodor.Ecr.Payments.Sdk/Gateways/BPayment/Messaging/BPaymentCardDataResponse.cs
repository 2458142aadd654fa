/*
 * Card data response. It holds a fixed identifier and extension, then a one-character card data
 * source and a twenty-character card hash, each placed by the ordinal and length in its EcrField
 * attribute.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging
{
    public partial class BPaymentCardDataResponse : IBPaymentResponse
    {
        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2, Length = 6, UseFieldSeparator = false)]
        public string IdentifierExtension { get; set; }
        
        [EcrField(Ordinal = 3, Length = 1)]
        public string CardDataSource { get; set; }

        [EcrField(Ordinal = 4, Length = 20)]
        public string CardHash { get; set; }

        public BPaymentCardDataResponse()
        {
            Identifier = "30";
        }
    }
}
