/*
 * Builds a transaction confirmation request whose message code is preset. The caller fills the
 * terminal, invoice and confirm-flag fields.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging
{
    using Lorvodor.Ecr.Payments.Sdk.Attributes;
    using Lorvodor.Ecr.Payments.Sdk.Enums;
    using Lorvodor.Ecr.Payments.Sdk.Helpers;
    using Lorvodor.Ecr.Payments.Sdk.Models;

    public class TransactionConfirmRequest
    {
        public TransactionConfirmRequest()
        {
            // "030" pairs this request with TransactionConfirmResponse, which carries the same
            // EcrResponseIdentifier. TerminalIdentifier, InvoiceNumber and ConfirmFlag stay null
            // until the caller sets them.
            this.Identifier = "030";
        }

        [EcrField(Ordinal = 1)]
        public string TerminalIdentifier { get; set; }

        [EcrField(Ordinal = 2)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 3)]
        public string InvoiceNumber { get; set; }

        [EcrField(Ordinal = 4)]
        public string ConfirmFlag { get; set; }
    }
}
