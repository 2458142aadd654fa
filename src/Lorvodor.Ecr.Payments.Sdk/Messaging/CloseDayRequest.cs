/*
 * Carries the inputs for closing the day: point of sale, device and custom configurations, user,
 * optional terminal and a printing flag. The public constructor turns a null configuration list
 * into an empty one and stores everything else as passed. Unlike most requests here, it has no
 * extra info or sequential number.
 */
using System.Collections.Generic;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class CloseDayRequest : EcrSdkRequestBase
    {
        public POS POS { get; set; }
        public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }
        public IEnumerable<PosCustomConfiguration> PosCustomConfigurations { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// The constructor requires this argument, but it may be passed as null.
        /// </summary>
        public int? TerminalId { get; set; }
        public bool PrintOnOrderman { get; set; }

        private CloseDayRequest() { }

        public CloseDayRequest(POS pos,
                               PaymentGatewayDeviceConfiguration deviceConfiguration,
                               IEnumerable<PosCustomConfiguration> posCustomConfigurations,
                               int userId,
                               int? terminalId,
                               bool printOnOrderman = false)
        {
            if (posCustomConfigurations == null)
            {
                posCustomConfigurations = new List<PosCustomConfiguration>();
            }

            POS = pos;
            DeviceConfiguration = deviceConfiguration;
            PosCustomConfigurations = posCustomConfigurations;
            UserId = userId;
            TerminalId = terminalId;
            PrintOnOrderman = printOnOrderman;
        }
    }
}
