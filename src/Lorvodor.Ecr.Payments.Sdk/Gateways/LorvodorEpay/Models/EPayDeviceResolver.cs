/*
 * Chooses and builds the EPay device that matches the configured interface type. Serial gives a
 * serial device, DLL gives a WebSocket cloud device, and Tcp or any other value gives a TCP
 * device. For the cloud device, the URL, API key, slave id, timeout and two switches are gathered
 * from the gateway configuration and from named custom configuration entries. The log delegate and
 * event aggregator are passed unchanged to whichever device is built.
 */
using System.Collections.Generic;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Events;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Models
{
    /// <summary>
    /// EPayDeviceResolver
    /// </summary>
    public static class EPayDeviceResolver
    {
        /// <summary>
        /// Creates the EPay device that matches the configured interface type.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <param name="customConfigurations">The custom configurations.</param>
        /// <param name="logFactory">The log factory.</param>
        /// <param name="eventAggregator">The event aggregator.</param>
        /// <param name="isDebugMode">if set to <c>true</c> [is debug mode].</param>
        /// <returns></returns>
        public static EPayDevice GetEPayDeviceByInterfaceEnum(
            PaymentGatewayDeviceConfiguration config,
            IEnumerable<PosCustomConfiguration> customConfigurations,
            EcrSdkLogFactory logFactory,
            IEventAggregator eventAggregator,
            bool isDebugMode)
        {
            // logFactory is optional. Every log call is guarded, so passing null simply silences
            // these messages.
            if (logFactory != null)
                logFactory(EcrSdkLogLevel.Information, $"EPayDeviceResolver.{nameof(EPayDeviceResolver)}", null, null);

            // config must not be null, because InterfaceType is read here before any null check.
            // The later config != null tests therefore always pass.
            if (config.InterfaceType == PaymentGatewayInterfaceType.Serial)
            {
                if (logFactory != null) logFactory(EcrSdkLogLevel.Information, "Using Serial port for communication.", null, null);
                return new EPaySerialDevice(config, logFactory, eventAggregator);
            }

            if (config.InterfaceType == PaymentGatewayInterfaceType.Tcp)
            {
                if (logFactory != null) logFactory(EcrSdkLogLevel.Information, "Using Tcp for communication.", null, null);
                return new EPayTcpDevice(config, logFactory, eventAggregator);
            }

            // customConfigurations is read only in this branch. Here it must be non-null, since
            // LINQ's FirstOrDefault and Any throw ArgumentNullException on null.
            if (config.InterfaceType == PaymentGatewayInterfaceType.DLL)
            {
                string url = null;

                // FirstOrDefault takes the first entry with the name, so later duplicates are
                // ignored. A missing entry leaves url null.
                var customConfiguration = customConfigurations.FirstOrDefault(c => c.Name == "LorvodorEPay.WebSocket.Url");

                if (customConfiguration != null)
                    url = customConfiguration.StringValue;

                string apiKey = null;

                // The API key is taken from the TCP IP address field when that field is not blank,
                // and from the named ApiKey entry otherwise.
                if (config != null && config.TcpConfiguration != null && !config.TcpConfiguration.IpAddress.IsNullOrWhiteSpace())
                    apiKey = config.TcpConfiguration.IpAddress;
                else
                {
                    if ((customConfiguration = customConfigurations.FirstOrDefault(c => c.Name == "LorvodorEPay.WebSocket.ApiKey")) != null)
                        apiKey = customConfiguration.StringValue;
                }

                string slaveId = null;

                // The slave id comes from CashierPassword when it is not blank, and from the named
                // SlaveId entry otherwise.
                if (config != null && !config.CashierPassword.IsNullOrWhiteSpace())
                    slaveId = config.CashierPassword;
                else
                {
                    if ((customConfiguration = customConfigurations.FirstOrDefault(c => c.Name == "LorvodorEPay.WebSocket.SlaveId")) != null)
                        slaveId = customConfiguration.StringValue;
                }

                int? timeoutSeconds = null;

                // The decimal is truncated by the cast, so 30.9 gives 30 seconds. A missing entry
                // or a null DecimalValue leaves the timeout null. A value beyond int range throws
                // OverflowException.
                if ((customConfiguration = customConfigurations.FirstOrDefault(c => c.Name == "LorvodorEPay.WebSocket.TimeoutSeconds")) != null)
                    timeoutSeconds = customConfiguration.DecimalValue.HasValue ? (int)customConfiguration.DecimalValue : (int?)null;

                // Logging is enabled by the entry's presence alone. An entry whose value is
                // "false" still turns it on.
                bool enableLogging = customConfigurations.Any(c => c.Name == "LorvodorEPay.WebSocket.EnableLogging");
                // The entry's text must not be "false" after trimming and lowercasing, and its
                // decimal must not be 0. A null decimal passes the lifted comparison. For example,
                // " FALSE " gives false, "true" with a null decimal gives true, and any text with
                // decimal 0 gives false.
                bool ignoreSslCertificate = customConfigurations.Any(c => c.Name == "LorvodorEPay.WebSocket.IgnoreSslCertificate" && c.StringValue?.Trim().ToLowerInvariant() != "false" && c.DecimalValue != 0);

                if (logFactory != null) logFactory(EcrSdkLogLevel.Information, "Using Websocket for communication.", null, null);
                return new EPayCloudEcrDevice(config, url, apiKey, slaveId, timeoutSeconds, enableLogging, ignoreSslCertificate, logFactory, eventAggregator, isDebugMode);
            }

            // Any interface type not matched above falls through to a TCP device.
            if (logFactory != null) logFactory(EcrSdkLogLevel.Information, "Using Tcp for communication as default.", null, null);
            return new EPayTcpDevice(config, logFactory, eventAggregator);
        }
    }
}
