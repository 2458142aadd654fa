/*
 * Extended error response whose display message and code have no declared length. It converts into
 * a failed BPayment gateway transaction that carries both values.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging
{
    public class BPaymentExtendedErrorResponse : IBPaymentResponse
    {
        public BPaymentExtendedErrorResponse()
        {
            Identifier = "26";
        }

        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2, Length = 6, UseFieldSeparator = false)]
        public string IdentifierExtension { get; set; }

        /// <summary>
        /// No Length is given here, unlike the 25-character message in the plain error response.
        /// </summary>
        [EcrField(Ordinal = 3)]
        public string DisplayMessage { get; set; }

        [EcrField(Ordinal = 4)]
        public string Code { get; set; }

        /// <summary>
        /// Same mapping as the plain error response with the code added: DisplayMessage "DECLINED"
        /// and Code "05" give result info "DECLINED|05|26" and disclaimer "DECLINED (05)". pos must
        /// not be null, and the full response is serialized to JSON into CardExtraInfo.
        /// </summary>
        public PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int terminalId, EcrSdkLogFactory logFactory = null)
        {
            var paymentTransaction = new PaymentGatewayTransaction()
            {
                AuthorizationProvider = PaymentGatewayType.BPayment,
                PosId = pos.Id,
                TerminalId = terminalId,
                TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                TransactionResultInfo = $"{DisplayMessage}|{Code}|{Identifier}",
                TransactionDisclaimer = $"{DisplayMessage} ({Code})",
                CardExtraInfo = JsonConvert.SerializeObject(this)
            };

            return paymentTransaction;
        }
    }
}
