/*
 * Outcome of a cancellation, typed to CancelTransactionRequest through EcrResponseBase, carrying
 * the resulting gateway transaction and a sequential number.
 */
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class CancelTransactionResponse : EcrResponseBase<CancelTransactionRequest>
    { 
        public PaymentGatewayTransaction PaymentGatewayTransaction { get; set; }
        public int CurrentEcrSequentialNumber { get; set; }
    }
}
