/*
 * Result of a cashier sign-in, typed to CashierSignInRequest through EcrResponseBase, with a
 * gateway transaction and a sequential number.
 */
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class CashierSignInResponse : EcrResponseBase<CashierSignInRequest>
    {
        public PaymentGatewayTransaction PaymentGatewayTransaction { get; set; }
        public int CurrentEcrSequentialNumber { get; set; }
    }
}
