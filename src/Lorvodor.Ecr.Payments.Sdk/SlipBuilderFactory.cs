/*
 * Maps a payment gateway type to the slip builder that formats its receipts. The country code and
 * debug flag go unchanged to the chosen builder's constructor. Each call creates a new builder;
 * nothing is cached or shared between calls, so the factory holds no state of its own.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Printing.Slips;
using System;

namespace Lorvodor.Ecr.Payments.Sdk
{
    public class SlipBuilderFactory : ISlipBuilderFactory
    {
        /// <summary>
        /// countryCode is not checked here: null or any string goes straight to the chosen builder.
        /// Each call returns a fresh instance that the caller owns, so two calls with the same
        /// arguments give two separate builder objects.
        /// </summary>
        public SlipBuilderBase CreateSlipBuilder(PaymentGatewayType paymentGatewayType, string countryCode, bool isDebugMode = false)
        {
            switch (paymentGatewayType)
            {
                case PaymentGatewayType.BPayment:
                    return new BPaymentSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.Cashlogy:
                    return new CashlogyPaymentsSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.JaldavanZalsatec:
                    return new JaldavanZalsatecSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.JaldavanZalsatecV2:
                    return new JaldavanZalsatecV2SlipBuilder(countryCode, isDebugMode);
                // Glownet and the other types that throw below (ECR, MstartCashless,
                // MstartVirtualPos, PBZ, TenzorCashless, TrilixNfc, TrilixDigitalGoods) get no
                // builder. Callers must catch NotSupportedException or not ask for these types.
                // PBZ throws, while PBZ_SLIP has its own builder.
                case PaymentGatewayType.Glownet:
                    throw new NotSupportedException();
                case PaymentGatewayType.KEKS:
                    return new KeksSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.M2PAY:
                    return new M2PaySlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.LORVODOREpay:
                    return new LorvodorEpaySlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.ECR:
                    throw new NotSupportedException();
                case PaymentGatewayType.MstartCashless:
                    throw new NotSupportedException();
                case PaymentGatewayType.MstartVirtualPos:
                    throw new NotSupportedException();
                case PaymentGatewayType.ZalsatecZaba:
                    return new ZalsatecZabaSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.ZalsatecPoba:
                    return new ZalsatecPobaSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.PBZ:
                    throw new NotSupportedException();
                case PaymentGatewayType.PBZ_SLIP:
                    return new PBZSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.SETTLE:
                    return new SettleSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.SIX:
                    return new SixPaymentsSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.SixPaymentsV2:
                    return new SixPaymentsV2SlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.TenzorCashless:
                    throw new NotSupportedException();
                case PaymentGatewayType.TrilixNfc:
                    throw new NotSupportedException();
                case PaymentGatewayType.TrilixDigitalGoods:
                    throw new NotSupportedException();
                case PaymentGatewayType.ZabaVerifone:
                    return new ZabaVerifoneSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.HandpointCloud:
                    return new HandpointCloudSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.Test:
                    return new TestSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.ZalsatecNLB:
                    return new ZalsatecNLBSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.ZalsatecIKB:
                    return new ZalsatecIKBSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.VnePaymentMachine:
                    return new VnePaymentMachineSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.LorvodorEpayOnlineCashless:
                    return new LorvodorEpayOnlineCashlessSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.WordlineTapOnMobile:
                    return new WordlineTapOnMobileSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.M2PaySoftPOS:
                    return new M2PaySoftPosSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.LorvodorSoftPOS:
                    return new LorvodorSoftPOSSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.StudentMZaba:
                    return new StudentMZabaSlipBuilder(countryCode, isDebugMode);
                case PaymentGatewayType.VivaPay:
                    return new VivaPaySlipBuilder(countryCode, isDebugMode);
                // SolnenorTestPG reuses TestSlipBuilder, so its slips are built the same way as
                // those for the Test type.
                case PaymentGatewayType.SolnenorTestPG:
                    return new TestSlipBuilder(countryCode, isDebugMode);
                // Any value without a case gets GenericSlipBuilder rather than an exception. That
                // includes LORVODOREpayOfflineCashless, which the gateway catalogue lists, and an
                // integer cast to PaymentGatewayType that names no member.
                default:
                    return new GenericSlipBuilder(countryCode, isDebugMode);
            }
        }
    }
}
