/*
 * Bundles what is needed to authorize a payment: amount, user, order, point of sale, accounting
 * date, device and custom configurations, extra info, two flags and a sequential number. The
 * public constructor copies each argument to its property. It replaces a null extra info with a
 * new object and a null configuration list with an empty list; all other references are stored as
 * passed, null included.
 */
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings;
using System;
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class AuthorizeRequest : EcrSdkRequestBase
    {
        /// <summary>
        /// Stays -1 unless a caller supplies a number, since both this initializer and the
        /// constructor parameter default to it.
        /// </summary>
        public int EcrSequentialNumber { get; set; } = -1;
        public POS POS { get; set; }
        public DateTime AccountingDate { get; set; }
        public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }
        public IEnumerable<PosCustomConfiguration> PosCustomConfigurations { get; set; }
        public PaymentGatewayExtraInfo ExtraInfo { get; set; }
        public Order Order { get; set; }
        public User User { get; set; }
        /// <summary>
        /// Nullable; the constructor passes it through unchanged, null included.
        /// </summary>
        public decimal? AuthorizeAmount { get; set; }

        public bool OverrideEcrAuthorization { get; set; }

        public bool DccUseLocalCurrency { get; set; }

        /// <summary>
        /// Private, so outside code must build requests through the constructor below; an instance
        /// made this way keeps EcrSequentialNumber at -1 and every other property at its default.
        /// </summary>
        private AuthorizeRequest()
        { }

        public AuthorizeRequest(decimal? authorizeAmount,
                                User user, 
                                DateTime accountingDate,
                                PaymentGatewayDeviceConfiguration deviceConfiguration, 
                                POS pos, 
                                IEnumerable<PosCustomConfiguration> posCustomConfigurations,
                                Order order,
                                PaymentGatewayExtraInfo extraInfo = null,
                                bool overrideEcrAuthorization = false,
                                bool dccUseLocalCurrency = false,
                                int ecrSequentialNumber = -1)
        {
            if (extraInfo == null)
                extraInfo = new PaymentGatewayExtraInfo();

            if (posCustomConfigurations == null)
            {
                posCustomConfigurations = new List<PosCustomConfiguration>();
            }

            this.AuthorizeAmount = authorizeAmount;
            this.POS = pos;
            this.AccountingDate = accountingDate;
            this.DeviceConfiguration = deviceConfiguration;
            this.ExtraInfo = extraInfo;
            this.OverrideEcrAuthorization = overrideEcrAuthorization;
            this.User = user;
            this.Order = order;
            this.PosCustomConfigurations = posCustomConfigurations;

            this.DccUseLocalCurrency = dccUseLocalCurrency;
            this.EcrSequentialNumber = ecrSequentialNumber;
        }
    }
}
