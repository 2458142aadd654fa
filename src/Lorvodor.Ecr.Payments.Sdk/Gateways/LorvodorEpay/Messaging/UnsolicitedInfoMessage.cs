/*
 * Carries the four string fields of an info message tagged "001", with EcrField ordinals 1 to 4, a
 * three-character Identifier and no logic.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging
{
    using Lorvodor.Ecr.Payments.Sdk.Attributes;

    [EcrResponseIdentifier("001")]
    public class UnsolicitedInfoMessage
    {
        [EcrField(Ordinal = 1, Length=3)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2)]
        public string TerminalIdentifier { get; set; }

        [EcrField(Ordinal = 3)]
        public string EventType { get; set; }

        [EcrField(Ordinal = 4)]
        public string Message { get; set; }
    }
}
