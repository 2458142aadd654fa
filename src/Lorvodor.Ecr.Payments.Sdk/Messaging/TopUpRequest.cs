/*
 * Holds the data for a top-up of a given amount: point of sale, user, accounting date and device
 * settings. The public constructor sets every property. A null configuration list becomes an empty
 * list and null extra info becomes a new instance, so those two properties are non-null after this
 * constructor.
 */
using System;
using System.Collections.Generic;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class TopUpRequest : EcrSdkRequestBase
    {
        /// <summary>
        /// Leaves properties at their defaults: Amount is zero and EcrSequentialNumber is -1.
        /// </summary>
        private TopUpRequest()
        {
        }

        /// <summary>
        /// Amount is stored as given, with no sign or range check here.
        /// </summary>
        public TopUpRequest(decimal amount, POS pos, int userId, DateTime accountingDate, IEnumerable<PosCustomConfiguration> posCustomConfigurations, PaymentGatewayDeviceConfiguration deviceConfiguration, int sequentialNumber = -1, PaymentGatewayExtraInfo extraInfo = null)
        {
            if (posCustomConfigurations == null)
            {
                posCustomConfigurations = new List<PosCustomConfiguration>();
            }
            if (extraInfo == null)
            {
                extraInfo = new PaymentGatewayExtraInfo();
            }
            Amount = amount;
            POS = pos;
            UserId = userId;
            AccountingDate = accountingDate;
            DeviceConfiguration = deviceConfiguration;
            PosCustomConfigurations = posCustomConfigurations;
            ExtraInfo = extraInfo;
            EcrSequentialNumber = sequentialNumber; 
        }
        public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }
        public IEnumerable<PosCustomConfiguration> PosCustomConfigurations { get; set; }
        public DateTime AccountingDate { get; set; }
        public PaymentGatewayExtraInfo ExtraInfo { get; set; }       
        public decimal Amount { get; set; }
        public POS POS { get; set; }
        public int UserId { get; set; }
        public int EcrSequentialNumber { get; set; } = -1;
    }
}
