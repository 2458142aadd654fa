/*
 * Holds an error reply with identifier 22 whose display text sits in a fixed 25-character field,
 * and turns it into a failed PaymentGatewayTransaction.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging
{
    public class ZalsatecErrorResponse22
    {
        public ZalsatecErrorResponse22()
        {
            this.Identifier = "22";
        }

        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2, Length = 6, UseFieldSeparator = false)]
        public string IdentifierExtension { get; set; }

        [EcrField(Ordinal = 3, Length = 25, UseFieldSeparator = false)]
        public string DisplayMessage { get; set; }

        /// <summary>
        /// pos must not be null because its Id is read. The result is always AuthorizationFailed.
        /// Result info joins the message and identifier, so a message X gives X|22. The whole
        /// object is stored as JSON in CardExtraInfo.
        /// </summary>
        public PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int TerminalId)
        {
            PaymentGatewayTransaction result = new PaymentGatewayTransaction()
            {
                PosId = pos.Id,
                TerminalId = TerminalId,
                TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                TransactionResultInfo = string.Format("{0}|{1}", this.DisplayMessage, Identifier),
                TransactionDisclaimer = this.DisplayMessage,
                CardExtraInfo = JsonConvert.SerializeObject(this),
            };

            return result;
        }
    }
}
