/*
 * Declares a message type that carries the EcrResponseIdentifier value "070". Its ten fields have
 * EcrField ordinals 1 to 10, which set their order in the ECR field sequence, starting with the
 * message identifier and the terminal id. Every value is held as a string, including the amounts,
 * the masked card number and the fields named as flags, so any numeric or boolean parsing is left
 * to the caller.
 */
using System.Runtime.CompilerServices;
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Events;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging
{
    [EcrResponseIdentifier("070")]
    public class AdditionalInformationRequest
    {
        [EcrField(Ordinal = 1)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2)]
        public string TerminalId { get; set; }

        [EcrField(Ordinal = 3)]
        public string MaxAmount { get; set; }

        [EcrField(Ordinal = 4)]
        public string MinAmount { get; set; }

        [EcrField(Ordinal = 5)]
        public string MaskedPAN { get; set; }

        [EcrField(Ordinal = 6)]
        public string IsEMVTransaction { get; set; }

        [EcrField(Ordinal = 7)]
        public string CustomData { get; set; }

        [EcrField(Ordinal = 8)]
        public string CanAmountChange { get; set; }

        [EcrField(Ordinal = 9)]
        public string CurrentAmount { get; set; }

        [EcrField(Ordinal = 10)]
        public string AcquirerTIDIsRequired { get; set; }
    }
}
