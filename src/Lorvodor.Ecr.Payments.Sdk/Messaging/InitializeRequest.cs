/*
 * Carries an optional terminal id with the device and custom configurations for initialization.
 * The constructor makes the configuration list optional and replaces null with an empty list, so
 * PosCustomConfigurations is non-null after it runs.
 */
using System.Collections.Generic;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class InitializeRequest : EcrSdkRequestBase
    {
        public int? TerminalId { get; set; }
        public IEnumerable<PosCustomConfiguration> PosCustomConfigurations { get; set; }
        public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }

        /// <summary>
        /// Private; callers go through the constructor below.
        /// </summary>
        private InitializeRequest()
        { }

        public InitializeRequest(int? terminalId, PaymentGatewayDeviceConfiguration deviceConfiguration, IEnumerable<PosCustomConfiguration> posCustomConfigurations = null)
        {
            if (posCustomConfigurations == null)
            {
                posCustomConfigurations = new List<PosCustomConfiguration>();
            }

            TerminalId = terminalId;
            PosCustomConfigurations = posCustomConfigurations;
            DeviceConfiguration = deviceConfiguration;
        }
    }
}
