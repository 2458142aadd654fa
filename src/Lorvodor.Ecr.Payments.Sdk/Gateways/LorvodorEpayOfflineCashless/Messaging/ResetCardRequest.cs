/*
 * A plain data holder of seven string properties tagged with EcrField ordinals 1 to 7. These match
 * the first seven properties of ModifyBalanceRequest in name and ordinal, and the constructor
 * presets two of them.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless.Messaging
{
    using Lorvodor.Ecr.Payments.Sdk.Attributes;
    using Lorvodor.Ecr.Payments.Sdk.Enums;
    using Lorvodor.Ecr.Payments.Sdk.Helpers;
    using Lorvodor.Ecr.Payments.Sdk.Models;
    using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
    using Newtonsoft.Json;

    public class ResetCardRequest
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
        public string Amount { get; set; }
        [EcrField(Ordinal = 6)]
        public string EcrId { get; set; }
        [EcrField(Ordinal = 7)]
        public string EcrData { get; set; }

        /// <summary>
        /// The defaults differ from ModifyBalanceRequest only in RequestIdentifier, and both remain
        /// overwritable through their public setters.
        /// </summary>
        public ResetCardRequest()
        {
            this.Language = "HR";
            this.RequestIdentifier = "104";
        }
    }
}
