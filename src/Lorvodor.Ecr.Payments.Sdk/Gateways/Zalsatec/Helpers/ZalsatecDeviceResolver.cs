/*
 * Builds the transport-specific ZalsatecDevice from the configured interface type and passes every
 * argument unchanged to that device's constructor. Only Serial yields a serial device; Tcp,
 * Handheld and any other value get the TCP device.
 */
using System.Collections.Generic;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Events;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Helpers
{
    public static class ZalsatecDeviceResolver
    {
        /// <summary>
        /// Returns a new device on each call; the logger may be null, since every log call uses ?.
        /// and is then skipped.
        /// </summary>
        public static ZalsatecDevice GetZalsatecDeviceByInterfaceEnum(PaymentGatewayDeviceConfiguration config, 
            IEnumerable<PosCustomConfiguration> posCustomConfigurations, bool disableLRCVerification, bool isDebugMode,
            EcrSdkLogFactory logger,
            IEventAggregator eventAggregator)
        {
            logger?.Invoke(EcrSdkLogLevel.Debug, "EPayDeviceResolver.EPayDeviceResolver");

            switch (config.InterfaceType)
            {
                case PaymentGatewayInterfaceType.Serial:

                    logger?.Invoke(EcrSdkLogLevel.Debug, "Using Serial port for communication.");
                    return new ZalsatecSerialDevice(config, posCustomConfigurations, disableLRCVerification, isDebugMode, logger, eventAggregator);

                case PaymentGatewayInterfaceType.Tcp:

                    logger?.Invoke(EcrSdkLogLevel.Debug, "Using Tcp for communication.");
                    return new ZalsatecTcpDevice(config, posCustomConfigurations, disableLRCVerification, isDebugMode, logger, eventAggregator);

                // Handheld is handled exactly like Tcp, including the log text.
                case PaymentGatewayInterfaceType.Handheld:

                    logger?.Invoke(EcrSdkLogLevel.Debug, "Using Tcp for communication.");
                    return new ZalsatecTcpDevice(config, posCustomConfigurations, disableLRCVerification, isDebugMode, logger, eventAggregator);

                // Any unlisted interface value falls back to TCP instead of throwing, so an
                // unexpected type still yields a device.
                default:

                    logger?.Invoke(EcrSdkLogLevel.Debug, "Using Tcp for communication as default.");
                    return new ZalsatecTcpDevice(config, posCustomConfigurations, disableLRCVerification, isDebugMode, logger, eventAggregator);
            }
        }
    }
}
