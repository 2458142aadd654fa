/*
 * Turns a BPayment cancel-current-transaction response into a PaymentGatewayTransaction whose
 * result is CanceledByUser.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging
{
    public partial class BPaymentCancelCurrentTransactionResponse
    {
        public PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int terminalId, EcrSdkLogFactory logFactory = null)
        {
            // pos must not be null. The result info joins DisplayMessage and Identifier with "|",
            // DisplayMessage also becomes the disclaimer, and the whole response is kept as JSON
            // in CardExtraInfo.
            return new PaymentGatewayTransaction()
            {
                AuthorizationProvider = PaymentGatewayType.BPayment,
                PosId = pos.Id,
                TerminalId = terminalId,
                TransactionResult = PaymentGatewayResultCode.CanceledByUser,
                TransactionResultInfo = $"{DisplayMessage}|{Identifier}",
                TransactionDisclaimer = DisplayMessage,
                CardExtraInfo = JsonConvert.SerializeObject(this)
            };
        }
    }
}
