/*
 * Carries a numeric command code and its string parameters, together with device and custom
 * configurations. Both constructors are public and neither replaces null arguments, so the
 * configuration list and the parameter dictionary can be null.
 */
using System.Collections.Generic;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class ExecuteCommandRequest : EcrSdkRequestBase
    {
        public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }
        public IEnumerable<PosCustomConfiguration> PosCustomConfigurations { get; set; }
        public int CommandCode { get; set; }
        public Dictionary<string, string> CommandParameters { get; set; }

        /// <summary>
        /// Public, unlike the other requests, so an instance can be created empty and filled
        /// through the setters.
        /// </summary>
        public ExecuteCommandRequest() { }
        public ExecuteCommandRequest(PaymentGatewayDeviceConfiguration deviceConfig, IEnumerable<PosCustomConfiguration> posCustomConfig, int commandCode, Dictionary<string, string> commandParameters)
        {
            DeviceConfiguration = deviceConfig;
            PosCustomConfigurations = posCustomConfig;
            CommandCode = commandCode;
            CommandParameters = commandParameters;
        }
    }
}
