using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways;
using System;

namespace Lorvodor.Ecr.Payments.Sdk
{
    public class PaymentGatewayFactory
    {
        public PaymentGatewayBase CreatePaymentGateway(PaymentGatewayType paymentGatewayType, string countryCode, bool isDebugMode = false)
        {
            switch (paymentGatewayType)
            {
                default:
                    throw new NotSupportedException($"Payment gateway type {paymentGatewayType} is not supported.");
            }
        }
    }
}
