/*
 * Carries the four string fields of a pinpad message tagged "065", with EcrField ordinals 1 to 4,
 * a three-character Identifier and no logic.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging
{
    using Lorvodor.Ecr.Payments.Sdk.Attributes; 

    [EcrResponseIdentifier("065")]
    public class UnsolicitedPinpadMessage
    {
        [EcrField(Ordinal = 1, Length=3)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2)]
        public string TerminalId { get; set; }

        [EcrField(Ordinal = 3)]
        public string Status { get; set; }

        [EcrField(Ordinal = 4)]
        public string Message { get; set; }
    }
}
