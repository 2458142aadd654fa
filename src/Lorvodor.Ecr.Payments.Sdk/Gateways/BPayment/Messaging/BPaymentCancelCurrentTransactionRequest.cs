/*
 * Message sent to cancel the transaction in progress. It holds a two-character identifier, preset
 * by the constructor, and a six-character extension, both written without field separators.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging
{
    public class BPaymentCancelCurrentTransactionRequest
    {
        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2, Length = 6, UseFieldSeparator = false)]
        public string IdentifierExtension { get; set; }

        public BPaymentCancelCurrentTransactionRequest()
        {
            Identifier = "23";
        }
    }
}
