/*
 * Contract for ZabaVerifone responses that build a PaymentGatewayTransaction for a POS and
 * terminal from a required logger argument.
 */
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.ZabaVerifone.Messaging
{
    public interface IZabaVerifoneResponse
    {
        PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int TerminalId, EcrSdkLogFactory logger);
    }
}
