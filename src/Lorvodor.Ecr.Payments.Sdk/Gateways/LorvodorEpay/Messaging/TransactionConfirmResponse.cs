/*
 * Receives the confirmation reply tagged "030". The three-character code comes first, then the
 * terminal id and the confirmed flag, all as strings.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging
{
    using Lorvodor.Ecr.Payments.Sdk.Attributes;
    using Lorvodor.Ecr.Payments.Sdk.Enums;
    using Lorvodor.Ecr.Payments.Sdk.Helpers;
    using Lorvodor.Ecr.Payments.Sdk.Models;

    [EcrResponseIdentifier("030")]
    public class TransactionConfirmResponse
    {
        [EcrField(Ordinal = 1, Length = 3)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2)]
        public string TerminalId { get; set; }

        [EcrField(Ordinal = 3)]
        public string ConfirmedFlag { get; set; }
    }
}
