/*
 * Outcome of an authorization, typed to AuthorizeRequest through EcrResponseBase, with the gateway
 * transaction, the order save result and a sequential number.
 */
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class AuthorizeResponse : EcrResponseBase<AuthorizeRequest>
    {
        public PaymentGatewayTransaction PaymentGatewayTransaction { get; set; }
        public SaveOrderResult SaveOrderResult { get; set; }
        public int CurrentEcrSequentialNumber { get; set; }
    }
}
