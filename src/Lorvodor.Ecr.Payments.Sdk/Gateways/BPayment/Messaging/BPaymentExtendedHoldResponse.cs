/*
 * Extended hold response: a fixed identifier and extension followed by a display message and a
 * code, neither with a declared length. Unlike the error responses, it does not implement
 * IBPaymentResponse and has no conversion to a gateway transaction.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging
{
    public class BPaymentExtendedHoldResponse
    {
        public BPaymentExtendedHoldResponse()
        {
            Identifier = "25";
        }

        [EcrField(Ordinal = 1, UseFieldSeparator = false, Length = 2)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2, UseFieldSeparator = false, Length = 6)]
        public string IdentifierExtension { get; set; }
        
        [EcrField(Ordinal = 3)]
        public string DisplayMessage { get; set; }

        [EcrField(Ordinal = 4)]
        public string Code { get; set; }
    }
}
