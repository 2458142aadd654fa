/*
 * Holds a display-message reply with identifier 25, where the message text has no fixed length and
 * is followed by a separate Code field. It is a plain data holder.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging
{
    //DISPLAY MESSAGE RESPONSE
    public class ZalsatecHoldResponse25
    {
        public ZalsatecHoldResponse25()
        {
            this.Identifier = "25";
        }

        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2, Length = 6, UseFieldSeparator = false)]
        public string IdentifierExtension { get; set; }

        [EcrField(Ordinal = 3)]
        public string DisplayMessage { get; set; }

        [EcrField(Ordinal = 4)]
        public string Code { get; set; }
    }
}
