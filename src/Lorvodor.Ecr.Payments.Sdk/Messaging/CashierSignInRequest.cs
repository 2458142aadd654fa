/*
 * Carries the inputs for a cashier sign-in: point of sale, user, device and custom configurations,
 * extra info and a sequential number; it has no accounting date. The public constructor replaces a
 * null extra info with a new object and a null configuration list with an empty list.
 */
using System.Collections.Generic;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class CashierSignInRequest : EcrSdkRequestBase
    {
        public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }
        public IEnumerable<PosCustomConfiguration> PosCustomConfigurations { get; set; }
        public PaymentGatewayExtraInfo ExtraInfo { get; set; }
        public POS POS { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Stays -1 unless the constructor's sequentialNumber argument, which also defaults to -1,
        /// says otherwise.
        /// </summary>
        public int EcrSequentialNumber { get; set; } = -1;

        private CashierSignInRequest() { }

        public CashierSignInRequest(POS pos, int userId, IEnumerable<PosCustomConfiguration> posCustomConfigurations, PaymentGatewayDeviceConfiguration deviceConfiguration, int sequentialNumber = -1, PaymentGatewayExtraInfo extraInfo = null)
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
            this.PosCustomConfigurations = posCustomConfigurations;
            this.DeviceConfiguration = deviceConfiguration;
            this.EcrSequentialNumber = sequentialNumber;
        }
    }
}
