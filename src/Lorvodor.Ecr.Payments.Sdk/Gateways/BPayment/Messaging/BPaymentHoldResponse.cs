/*
 * Hold response with a fixed identifier and extension and a 25-character display message, all
 * without field separators. It only holds data and offers no conversion to a gateway transaction.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging
{
    public class BPaymentHoldResponse
    {
        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2, Length = 6, UseFieldSeparator = false)]
        public string IdentifierExtension { get; set; }

        [EcrField(Ordinal = 3, Length = 25, UseFieldSeparator = false)]
        public string DisplayMessage { get; set; }

        public BPaymentHoldResponse()
        {
            Identifier = "20";
        }
    }
}
