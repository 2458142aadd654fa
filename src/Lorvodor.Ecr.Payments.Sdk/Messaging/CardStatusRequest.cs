/*
 * Holds the inputs for a card status query: point of sale, user, accounting date, device and
 * custom configurations, extra info and a sequential number. The public constructor swaps a null
 * extra info for a new object and a null configuration list for an empty one. It leaves device
 * configuration and point of sale as passed.
 */
using System;
using System.Collections.Generic;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class CardStatusRequest:EcrSdkRequestBase
    {
        public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }
        public IEnumerable<PosCustomConfiguration> PosCustomConfigurations { get; set; }
        public DateTime AccountingDate { get; set; }
        public PaymentGatewayExtraInfo ExtraInfo { get; set; }
        public POS POS { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Stays -1 unless a caller passes a number, since both the initializer and the constructor
        /// default to -1.
        /// </summary>
        public int EcrSequentialNumber { get; set; } = -1;

        private CardStatusRequest() { }

        public CardStatusRequest(POS pos, int userId, DateTime accountingDate, IEnumerable<PosCustomConfiguration> posCustomConfigurations, PaymentGatewayDeviceConfiguration deviceConfiguration, int ecrSequenceNumber = -1, PaymentGatewayExtraInfo extraInfo = null)
        {
            if (extraInfo == null)
                extraInfo = new PaymentGatewayExtraInfo();

            if (posCustomConfigurations == null)
            {
                posCustomConfigurations = new List<PosCustomConfiguration>();
            }

            this.POS = pos;
            this.UserId = userId;
            this.ExtraInfo = extraInfo;
            this.AccountingDate = accountingDate;
            this.PosCustomConfigurations = posCustomConfigurations;
            this.DeviceConfiguration = deviceConfiguration;

            EcrSequentialNumber = ecrSequenceNumber;
        }
    }
}
