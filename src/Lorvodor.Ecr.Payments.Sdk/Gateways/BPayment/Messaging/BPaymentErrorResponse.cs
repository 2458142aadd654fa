/*
 * Error response carrying a 25-character display message after the identifier and extension, which
 * converts itself into a failed BPayment gateway transaction.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging
{
    public class BPaymentErrorResponse : IBPaymentResponse
    {
        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2, Length = 6, UseFieldSeparator = false)]
        public string IdentifierExtension { get; set; }

        [EcrField(Ordinal = 3, Length = 25, UseFieldSeparator = false)]
        public string DisplayMessage { get; set; }

        public BPaymentErrorResponse()
        {
            Identifier = "22";
        }

        /// <summary>
        /// Builds an AuthorizationFailed transaction for the given POS and terminal; pos must not
        /// be null because pos.Id is read. The result info joins message and identifier with a
        /// pipe, so DisplayMessage "CARD ERROR" gives "CARD ERROR|22", and the whole response is
        /// stored as JSON in CardExtraInfo.
        /// </summary>
        public PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int TerminalId, EcrSdkLogFactory logFactory = null)
        {
            var paymentTransaction = new PaymentGatewayTransaction()
            {
                AuthorizationProvider = PaymentGatewayType.BPayment,
                PosId = pos.Id,
                TerminalId = TerminalId,
                TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                TransactionResultInfo = $"{DisplayMessage}|{Identifier}",
                TransactionDisclaimer = DisplayMessage,
                CardExtraInfo = JsonConvert.SerializeObject(this)
            };

            return paymentTransaction;
        }
    }
}
