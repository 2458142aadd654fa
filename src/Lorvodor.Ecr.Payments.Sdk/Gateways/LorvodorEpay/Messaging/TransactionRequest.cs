/*
 * Carries the fields of a transaction request in EcrField ordinals 1 to 17, with the terminal
 * identifier first and the transaction identifier second. Unlike the status-check and confirm
 * requests, no constructor presets a message code, so the caller must fill TransactionIdentifier
 * along with the other fields.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging
{
    using System.Runtime.CompilerServices;
    using Lorvodor.Ecr.Payments.Sdk.Attributes;
    using Lorvodor.Ecr.Payments.Sdk.Enums;
    using Lorvodor.Ecr.Payments.Sdk.Helpers;
    using Lorvodor.Ecr.Payments.Sdk.Helpers.Events;
    using Lorvodor.Ecr.Payments.Sdk.Models;

    public class TransactionRequest
    {
        [EcrField(Ordinal = 1)]
        public string TerminalIdentifier { get; set; }

        [EcrField(Ordinal = 2)]
        public string TransactionIdentifier { get; set; }

        [EcrField(Ordinal = 3)]
        public string InvoiceNumber { get; set; }

        /// <summary>
        /// Both amounts are strings, like the cashback and tip fields below. Their formatting, such
        /// as decimal places or padding, is whatever the caller writes.
        /// </summary>
        [EcrField(Ordinal = 4)]
        public string TransactionAmount1 { get; set; }

        [EcrField(Ordinal = 5)]
        public string TransactionAmount2 { get; set; }

        [EcrField(Ordinal = 6)]
        public string ApprovalCode { get; set; }

        [EcrField(Ordinal = 7)]
        public string AuthorizationSequence { get; set; }

        [EcrField(Ordinal = 8)]
        public string Accept { get; set; }

        [EcrField(Ordinal = 9)]
        public string LanguageCode { get; set; }

        [EcrField(Ordinal = 10)]
        public string DirectPaymentAcquirerId { get; set; }

        [EcrField(Ordinal = 11)]
        public string PreferredNumberOfInstallments { get; set; }

        /// <summary>
        /// This is the only non-string field. If left unset it holds 0 rather than null, so a zero
        /// reference cannot be told apart from a missing one.
        /// </summary>
        [EcrField(Ordinal = 12)]
        public int TransactionReferenceNumber { get; set; }

        [EcrField(Ordinal = 13)]
        public string Restrictions { get; set; }

        [EcrField(Ordinal = 14)]
        public string CustomECRPayload { get; set; }

        [EcrField(Ordinal = 15)]
        public string PreferredGracePeriod { get; set; }

        [EcrField(Ordinal = 16)]
        public string CashbackAmount { get; set; }

        [EcrField(Ordinal = 17)]
        public string Tip { get; set; }
    }
}
