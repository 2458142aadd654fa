/*
 * Describes a gateway's identity and what it supports, through flags such as merchant slip, day
 * close, initialize, events and tips, plus the range for sequential numbers. The constructor makes
 * every new instance enabled unless a caller turns IsEnabled off.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class PaymentGatewayInfo
    {
        public PaymentGatewayInfo()
        {
            IsEnabled = true;
        }

        public PaymentGatewayType Type { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool IsEnabled { get; set; }

        public string WebUrl { get; set; }

        public bool HasSeparateSlipForMerchant { get; set; }

        public bool PrintSlipOnPosTerminal { get; set; }

        public bool IsCloseDayAndShiftSupported { get; set; }

        public bool IsInitializeSupported { get; set; }

        public bool EventsSupported { get; set; }

        public bool TipSupported { get; set; }

        public bool IsSequentialNumberRequired { get; set; }

        /// <summary>
        /// Both bounds are nullable, so either can be left unset even when
        /// IsSequentialNumberRequired is true.
        /// </summary>
        public int? SequentialNumberStartValue { get; set; }
        public int? SequentialNumberMaxValue { get; set; }

        public bool IsSoftwarePOS { get; set; }
    }
}
