/*
 * Contract for BPayment responses that turn themselves into a PaymentGatewayTransaction for a POS
 * and terminal, with an optional logger.
 */
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging
{
    public interface IBPaymentResponse
    {
        PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int terminalId, EcrSdkLogFactory logFactory = null);
    }
}
