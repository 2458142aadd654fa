/*
 * Holds the static catalogue of payment gateways and the capabilities each one declares. These
 * cover a separate merchant slip, day/shift close, initialization, printing on the POS terminal,
 * events, tips, software POS, and a required sequential number with its range. Test gateways sit
 * in a list of their own, apart from the main list. Both lists are built once, when the class is
 * first used, and are public static fields. Every caller therefore reads the same list and entry
 * instances, and a change made through one reference is seen by all of them.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models;
using System;
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk
{
    /// <summary>
    /// The entries describe capabilities only; slip builders come from SlipBuilderFactory. That
    /// factory throws NotSupportedException for several listed types: Glownet, ECR, MstartCashless,
    /// MstartVirtualPos, PBZ, TenzorCashless, TrilixNfc and TrilixDigitalGoods. So a listed gateway
    /// does not always have a builder. The five entries here with PrintSlipOnPosTerminal false
    /// (Glownet, MstartVirtualPos, TenzorCashless and both Trilix types) are all among the types
    /// that throw.
    /// </summary>
    public static class SupportedPaymentGateways
    {
        /// <summary>
        /// Holds only the Test type, kept apart so that PaymentGateways does not include it.
        /// SlipBuilderFactory gives Test a TestSlipBuilder.
        /// </summary>
        public static List<PaymentGatewayInfo> TestPaymentGateways = new List<PaymentGatewayInfo>
        {
            new PaymentGatewayInfo
            {
                // IsSequentialNumberRequired is false, so no range is set, and
                // SequentialNumberStartValue and SequentialNumberMaxValue keep whatever
                // PaymentGatewayInfo initializes them to. Likewise, TipSupported and IsSoftwarePOS
                // are not set here. EventsSupported is true.
                Type = PaymentGatewayType.Test,
                Name = "Test",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                IsSequentialNumberRequired = false,
                EventsSupported = true

            }
        };

        /// <summary>
        /// Entries set different subsets of properties. Any property an entry leaves out keeps the
        /// default that PaymentGatewayInfo gives it, for example EventsSupported on Cashlogy, or
        /// IsSoftwarePOS on every entry but five. IsSoftwarePOS is true only for
        /// WordlineTapOnMobile, LorvodorSoftPOS, VivaPay, M2PaySoftPOS and StudentMZaba.
        /// HasSeparateSlipForMerchant is true only for SixPaymentsV2, HandpointCloud,
        /// WordlineTapOnMobile, M2PaySoftPOS and ZalsatecIKB. Day/shift close and initialization
        /// are both true only for SIX and SixPaymentsV2.
        /// </summary>
        public static List<PaymentGatewayInfo> PaymentGateways = new List<PaymentGatewayInfo>
        {
            new PaymentGatewayInfo
            {
                // Each entry with IsSequentialNumberRequired true also gives a range. Most run
                // from 1 to 9999, which is 9999 distinct numbers of at most four digits. ECR
                // starts at 0, giving 10000 values (0 to 9999). PBZ and PBZ_SLIP allow up to
                // 99999999, which is eight digits. The eleven entries that require a number are
                // BPayment, both JaldavanZalsatec types, ECR, ZalsatecZaba, ZalsatecPoba, PBZ,
                // PBZ_SLIP, ZabaVerifone, ZalsatecNLB and ZalsatecIKB. Entries that leave the flag
                // false or unset give no range.
                Type = PaymentGatewayType.BPayment,
                Name = "B-Payment",
                HasSeparateSlipForMerchant =  false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                IsSequentialNumberRequired = true,
                SequentialNumberStartValue = 1,
                SequentialNumberMaxValue = 9999
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.Cashlogy,
                Name = "Cashlogy",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.JaldavanZalsatec,
                Name = "Jaldavan Zalsatec",
                HasSeparateSlipForMerchant =  false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                IsSequentialNumberRequired = true,
                SequentialNumberStartValue = 1,
                SequentialNumberMaxValue = 9999
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.JaldavanZalsatecV2,
                Name = "Jaldavan Zalsatec v2",
                HasSeparateSlipForMerchant =  false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = true,
                TipSupported  = true,
                IsSequentialNumberRequired = true,
                SequentialNumberStartValue = 1,
                SequentialNumberMaxValue = 9999
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.Glownet,
                Name = "Glownet",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal  = false
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.KEKS,
                Name = "KEKS",
                HasSeparateSlipForMerchant =  false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.M2PAY,
                Name = "M2Pay",
                HasSeparateSlipForMerchant =  false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.LORVODOREpay,
                Name = "Lorvodor ePay",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = true,
                TipSupported = true
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.LORVODOREpayOfflineCashless,
                Name = "Lorvodor ePay Offline Cashless",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = true,
            },

            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.ECR,
                Name = "mStart ECR",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                TipSupported = true,
                IsSequentialNumberRequired  = true,
                SequentialNumberStartValue = 0,
                SequentialNumberMaxValue = 9999
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.MstartCashless,
                Name = "mStart Cashless",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.MstartVirtualPos,
                Name = "mStart Virtual POS",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = false
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.ZalsatecZaba,
                Name = "Zalsatec ZABA",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = true,
                TipSupported = true,
                IsSequentialNumberRequired = true,
                SequentialNumberStartValue = 1,
                SequentialNumberMaxValue = 9999
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.ZalsatecPoba,
                Name = "Zalsatec POBA",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = true,
                TipSupported = true,
                IsSequentialNumberRequired = true,
                SequentialNumberStartValue = 1,
                SequentialNumberMaxValue = 9999
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.PBZ,
                Name = "PBZ",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                IsSequentialNumberRequired = true,
                SequentialNumberStartValue = 1,
                SequentialNumberMaxValue = 99999999
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.PBZ_SLIP,
                Name = "PBZ Slip",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                IsSequentialNumberRequired = true,
                SequentialNumberStartValue = 1,
                SequentialNumberMaxValue = 99999999
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.SETTLE,
                Name = "Settle",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.SIX,
                Name = "SIX Payments",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = true,
                IsInitializeSupported = true,
                PrintSlipOnPosTerminal = true
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.SixPaymentsV2,
                Name = "SIX Payments V2",
                HasSeparateSlipForMerchant = true,
                IsCloseDayAndShiftSupported  = true,
                IsInitializeSupported = true,
                PrintSlipOnPosTerminal = true,
                EventsSupported = true,
                TipSupported = true,
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.TenzorCashless,
                Name = "Tenzor Cashless",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = false
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.TrilixNfc,
                Name = "Trilix NFC",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = false
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.TrilixDigitalGoods,
                Name = "Trilix Digital Goods",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = false
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.ZabaVerifone,
                Name = "ZABA Verifone",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                IsSequentialNumberRequired = true,
                SequentialNumberStartValue = 1,
                SequentialNumberMaxValue = 9999
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.HandpointCloud,
                Name = "Handpoint Cloud",
                HasSeparateSlipForMerchant = true,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                TipSupported = true, 
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.ZalsatecNLB,
                Name = "Zalsatec NLB",
                HasSeparateSlipForMerchant =  false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = true,
                TipSupported  = true,
                IsSequentialNumberRequired = true,
                SequentialNumberStartValue = 1,
                SequentialNumberMaxValue = 9999
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.VnePaymentMachine,
                Name = "VNE Payment Machine",
                HasSeparateSlipForMerchant =  false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = false,
                TipSupported = false,
                IsSequentialNumberRequired = false,
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.LorvodorEpayOnlineCashless,
                Name = "Lorvodor ePay Online Cashless",
                HasSeparateSlipForMerchant =  false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = true,
                TipSupported = true,
                IsSequentialNumberRequired = false
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.WordlineTapOnMobile,
                Name = "Wordline Tap On Mobile",
                HasSeparateSlipForMerchant =  true,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = false,
                TipSupported = true,
                IsSequentialNumberRequired = false,
                IsSoftwarePOS = true
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.LorvodorSoftPOS,
                Name = "Lorvodor SoftPOS",
                HasSeparateSlipForMerchant =  false,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = false,
                TipSupported = true,
                IsSequentialNumberRequired = false,
                IsSoftwarePOS = true
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.VivaPay,
                Name = "Viva Payments",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = false,
                TipSupported = true,
                IsSequentialNumberRequired = false,
                IsSoftwarePOS = true
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.M2PaySoftPOS,
                Name = "M2PAY SoftPOS",
                HasSeparateSlipForMerchant = true,
                IsCloseDayAndShiftSupported = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = false,
                TipSupported = false,
                IsSequentialNumberRequired = false,
                IsSoftwarePOS = true
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.StudentMZaba,
                Name = "Student m-zaba",
                HasSeparateSlipForMerchant = false,
                IsCloseDayAndShiftSupported = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = false,
                TipSupported = false,
                IsSequentialNumberRequired = false,
                IsSoftwarePOS = true
            },
            new PaymentGatewayInfo
            {
                Type = PaymentGatewayType.ZalsatecIKB,
                Name = "Zalsatec IKB",
                HasSeparateSlipForMerchant =  true,
                IsCloseDayAndShiftSupported  = false,
                IsInitializeSupported = false,
                PrintSlipOnPosTerminal = true,
                EventsSupported = true,
                TipSupported  = true,
                IsSequentialNumberRequired = true,
                SequentialNumberStartValue = 1,
                SequentialNumberMaxValue = 9999
            }
        };
    }
}
