/*
 * Result of closing the day, typed to CloseDayRequest, holding only the gateway transaction.
 */
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class CloseDayResponse : EcrResponseBase<CloseDayRequest>
    { 
        public PaymentGatewayTransaction PaymentGatewayTransaction { get; set; }
    }
}
