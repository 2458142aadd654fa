/*
 * Turns a BPayment card-data response into a PaymentGatewayTransaction for the given POS and
 * terminal, keeping the card's hash and the raw response.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging
{
    public partial class BPaymentCardDataResponse
    {
        /// <summary>
        /// Card data alone is no authorized payment: the transaction carries the card and fails.
        /// </summary>
        public PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int terminalId, EcrSdkLogFactory logFactory = null)
        {
            // pos must not be null. CardId takes CardHash, the result info joins CardDataSource
            // and Identifier with "|", and the serialized response goes into CardExtraInfo.
            return new PaymentGatewayTransaction()
            {
                AuthorizationProvider = PaymentGatewayType.BPayment,
                PosId = pos.Id,
                TerminalId = terminalId,
                CardId = CardHash,
                TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                TransactionResultInfo = $"{CardDataSource}|{Identifier}",
                CardExtraInfo = JsonConvert.SerializeObject(this)
            };
        }
    }
}
