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
                // Zalsatec family (issue 4)

                // JaldavanZalsatec v1, B-Payment, ZabaVerifone (issue 5)
                case PaymentGatewayType.JaldavanZalsatec:
                    return new Gateways.JaldavanZalsatec.JaldavanZalsatecPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.BPayment:
                    return new Gateways.BPayment.BpPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.ZabaVerifone:
                    return new Gateways.ZabaVerifone.ZabaVerifonePaymentGateway(countryCode, isDebugMode);

                // Lorvodor ePay family (issue 6)

                // Cashlogy, Tenzor, PBZ (issue 7)

                // HTTP services (issue 8)

                // WCF services (issue 9)

                // SIX, Trilix (issue 10)

                // Types with no gateway class
                case PaymentGatewayType.ECR:
                case PaymentGatewayType.MstartCashless:
                case PaymentGatewayType.MstartVirtualPos:
                case PaymentGatewayType.SETTLE:
                case PaymentGatewayType.StudentMZaba:
                case PaymentGatewayType.WordlineTapOnMobile:
                case PaymentGatewayType.LorvodorSoftPOS:
                case PaymentGatewayType.VivaPay:
                case PaymentGatewayType.M2PaySoftPOS:
                case PaymentGatewayType.Test:
                case PaymentGatewayType.SolnenorTestPG:
                default:
                    throw new NotSupportedException($"Payment gateway type {paymentGatewayType} is not supported.");
            }
        }
    }
}
