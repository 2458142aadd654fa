/*
 * Maps each PaymentGatewayType to a new gateway object and passes on the country code and the
 * debug flag unchanged. Each call builds a separate instance, so nothing is shared between
 * gateways created here. The types named at the end, like any value not named, throw
 * NotSupportedException.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways;
using System;

namespace Lorvodor.Ecr.Payments.Sdk
{
    public class PaymentGatewayFactory
    {
        /// <summary>
        /// countryCode is not checked here; each gateway constructor gets it exactly as given, null
        /// included. Every branch returns or throws, so no case falls through into another gateway.
        /// </summary>
        public PaymentGatewayBase CreatePaymentGateway(PaymentGatewayType paymentGatewayType, string countryCode, bool isDebugMode = false)
        {
            switch (paymentGatewayType)
            {
                // Zalsatec family
                case PaymentGatewayType.ZalsatecZaba:
                    return new Gateways.ZalsatecZaba.ZalsatecZabaPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.ZalsatecPoba:
                    return new Gateways.ZalsatecPoba.ZalsatecPobaPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.ZalsatecNLB:
                    return new Gateways.ZalsatecNLB.ZalsatecNLBPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.ZalsatecIKB:
                    return new Gateways.ZalsatecIKB.ZalsatecIKBPaymentGateway(countryCode, isDebugMode);
                // JaldavanZalsatecV2 and JaldavanZalsatec (below) come from the same namespace but
                // map to different classes.
                case PaymentGatewayType.JaldavanZalsatecV2:
                    return new Gateways.JaldavanZalsatec.JaldavanZalsatecV2PaymentGateway(countryCode, isDebugMode);

                // JaldavanZalsatec v1, B-Payment, ZabaVerifone
                case PaymentGatewayType.JaldavanZalsatec:
                    return new Gateways.JaldavanZalsatec.JaldavanZalsatecPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.BPayment:
                    return new Gateways.BPayment.BpPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.ZabaVerifone:
                    return new Gateways.ZabaVerifone.ZabaVerifonePaymentGateway(countryCode, isDebugMode);

                // Lorvodor ePay family
                case PaymentGatewayType.LORVODOREpay:
                    return new Gateways.LorvodorEpay.LorvodorEpayPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.LORVODOREpayOfflineCashless:
                    return new Gateways.LorvodorEpayOfflineCashless.LorvodorEpayOfflineCashlessPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.LorvodorEpayOnlineCashless:
                    return new Gateways.LorvodorEpayOnlineCashless.LorvodorEpayOnlineCashlessPaymentGateway(countryCode, isDebugMode);

                // Cashlogy, Tenzor, PBZ
                case PaymentGatewayType.Cashlogy:
                    return new Gateways.Cashlogy.CashlogyPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.TenzorCashless:
                    return new Gateways.Tenzor.TenzorCashlessPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.PBZ:
                    return new Gateways.PBZ.PBZPaymentGateway(countryCode, isDebugMode);
                // PBZ and PBZ_SLIP both come from Gateways.PBZ but map to two different classes.
                case PaymentGatewayType.PBZ_SLIP:
                    return new Gateways.PBZ.PBZSlipPaymentGateway(countryCode, isDebugMode);

                // HTTP services
                case PaymentGatewayType.HandpointCloud:
                    return new Gateways.HandpointCloud.HandpointCloudPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.KEKS:
                    return new Gateways.KEKS.KeksPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.VnePaymentMachine:
                    return new Gateways.VnePaymentMachine.VnePaymentGateway(countryCode, isDebugMode);

                // WCF services
                case PaymentGatewayType.Glownet:
                    return new Gateways.Glownet.GlownetPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.M2PAY:
                    return new Gateways.M2Pay.M2PayPaymentGateway(countryCode, isDebugMode);

                // SIX, Trilix
                case PaymentGatewayType.SIX:
                    return new Gateways.SixPayments.SixPaymentsPaymentGateway(countryCode, isDebugMode);
                // SIX and SixPaymentsV2 both come from Gateways.SixPayments but map to separate
                // classes.
                case PaymentGatewayType.SixPaymentsV2:
                    return new Gateways.SixPayments.SixPaymentsPaymentV2Gateway(countryCode, isDebugMode);
                case PaymentGatewayType.TrilixNfc:
                    return new Gateways.TrilixNfc.TrilixNfcPaymentGateway(countryCode, isDebugMode);
                case PaymentGatewayType.TrilixDigitalGoods:
                    return new Gateways.TrilixDigitalGoods.TrilixDigitalGoodsPaymentGateway(countryCode, isDebugMode);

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
                    // The listed types fall through to default with every other value. The message
                    // names the value, and an integer cast to the enum that names no member prints
                    // as its number.
                    throw new NotSupportedException($"Payment gateway type {paymentGatewayType} is not supported.");
            }
        }
    }
}
