/*
 * A plain data holder of ten string properties, each tagged with an EcrField ordinal from 1 to 10
 * with no gaps or repeats. The constructor presets Language and RequestIdentifier, and the caller
 * fills in the other eight before the object is used.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless.Messaging
{
    using Lorvodor.Ecr.Payments.Sdk.Attributes;
    using Lorvodor.Ecr.Payments.Sdk.Enums;
    using Lorvodor.Ecr.Payments.Sdk.Helpers;
    using Lorvodor.Ecr.Payments.Sdk.Models;
    using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
    using Newtonsoft.Json;

    /// <summary>
    /// Having no access modifier, this class is internal to its assembly. Every field is a string,
    /// Amount and CashoutFlag included, so values must be supplied already formatted.
    /// </summary>
    class ModifyBalanceRequest
    {
        [EcrField(Ordinal = 1)]
        public string TerminalName { get; set; }
        [EcrField(Ordinal = 2)]
        public string RequestIdentifier { get; set; }
        [EcrField(Ordinal = 3)]
        public string Language { get; set; }
        [EcrField(Ordinal = 4)]
        public string EventEncryptionKey { get; set; }
        [EcrField(Ordinal = 5)]
        public string Amount{ get; set; }
        [EcrField(Ordinal = 6)]
        public string EcrId{ get; set; }
        [EcrField(Ordinal = 7)]
        public string EcrData { get; set; }
        [EcrField(Ordinal = 8)]
        public string CardUniqueId { get; set; }
        [EcrField(Ordinal = 9)]
        public string CashoutFlag { get; set; }
        [EcrField(Ordinal = 10)]
        public string CardPayload { get; set; }

        /// <summary>
        /// The eight properties not set here stay null until the caller assigns them.
        /// </summary>
        public ModifyBalanceRequest()
        {
            this.Language = "HR";
            this.RequestIdentifier = "103";
        }
    }
}
