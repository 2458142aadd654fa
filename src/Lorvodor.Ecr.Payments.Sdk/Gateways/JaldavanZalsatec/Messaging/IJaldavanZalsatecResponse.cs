/*
 * Requires each response type to turn itself into a PaymentGatewayTransaction for a given POS and
 * terminal id.
 */
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Messaging
{
    public interface IJaldavanZalsatecResponse
    {
        PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int TerminalId);
    }
}
