/*
 * Builds the terminal status-check request from a terminal identifier and a fixed message code.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging
{
    using Lorvodor.Ecr.Payments.Sdk.Attributes;
    using Lorvodor.Ecr.Payments.Sdk.Enums;
    using Lorvodor.Ecr.Payments.Sdk.Helpers;
    using Lorvodor.Ecr.Payments.Sdk.Models;

    public class TerminalStatusCheckRequest
    {
        public TerminalStatusCheckRequest(string terminalIdentifier)
        {
            // The code "040" matches the EcrResponseIdentifier on TerminalStatusCheckResponse, so
            // a request and its reply carry the same code. Note that here the terminal identifier
            // comes first at ordinal 1 and the code second.
            this.Identifier = "040";
            this.TerminalIdentifier = terminalIdentifier;
        }

        [EcrField(Ordinal = 1)]
        public string TerminalIdentifier { get; set; }

        [EcrField(Ordinal = 2)]
        public string Identifier { get; set; }
    }
}
