/*
 * Holds the data for a cash-out request: point of sale, user, accounting date, device settings and
 * the cash payment method. The public constructor sets every property. A null configuration list
 * becomes an empty list and null extra info becomes a new instance, so readers of those properties
 * never get null from this path.
 */
using System;
using System.Collections.Generic;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class CashoutRequest : EcrSdkRequestBase
    {
        /// <summary>
        /// Leaves every property at its default, with EcrSequentialNumber at -1 from its
        /// initializer.
        /// </summary>
        private CashoutRequest()
        {
        }

        /// <summary>
        /// The sequentialNumber default of -1 matches the property initializer, so leaving it out
        /// gives the same value as the parameterless path.
        /// </summary>
        public CashoutRequest(POS pos, int userId, DateTime accountingDate, IEnumerable<PosCustomConfiguration> posCustomConfigurations, PaymentGatewayDeviceConfiguration deviceConfiguration, PaymentMethod paymentMethodCash, int sequentialNumber = -1, PaymentGatewayExtraInfo extraInfo = null)
        {
            if (posCustomConfigurations == null)
            {
                posCustomConfigurations = new List<PosCustomConfiguration>();
            }
            if (extraInfo == null)
            {
                extraInfo = new PaymentGatewayExtraInfo();
            }
            POS = pos;
            UserId = userId;
            ExtraInfo = extraInfo;
            AccountingDate = accountingDate;
            PosCustomConfigurations = posCustomConfigurations;
            PaymentMethodCash = paymentMethodCash;
            DeviceConfiguration = deviceConfiguration;
            EcrSequentialNumber = sequentialNumber;
        }
        public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }
        public IEnumerable<PosCustomConfiguration> PosCustomConfigurations { get; set; }
        public DateTime AccountingDate { get; set; }
        public int EcrSequentialNumber { get; set; } = -1;
        public PaymentGatewayExtraInfo ExtraInfo { get; set; }
        public POS POS { get; set; }
        public PaymentMethod PaymentMethodCash { get; set; }
        public int UserId { get; set; }
    }
}
