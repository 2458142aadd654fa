/*
 * Holds a display-message reply with identifier 20, whose text occupies a fixed 25-character field
 * after a six-character identifier extension. It has no conversion logic of its own.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging
{
    //DISPLAY MESSAGE RESPONSE
    public class ZalsatecHoldResponse20
    {
        public ZalsatecHoldResponse20()
        {
            this.Identifier = "20";
        }

        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2, Length = 6, UseFieldSeparator = false)]
        public string IdentifierExtension { get; set; }

        [EcrField(Ordinal = 3, Length = 25, UseFieldSeparator = false)]
        public string DisplayMessage { get; set; }
    }
}
