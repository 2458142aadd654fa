/*
 * Drives a payment terminal over TCP: Open creates a TcpClient with long timeouts and keep-alive,
 * connects to the configured address and port and keeps its NetworkStream, and Disconnect or
 * Dispose closes the client. SendRequest writes one serialized request, then reads the same stream
 * in a loop, consuming a leading ACK or NAK, reassembling ETX-terminated messages across reads,
 * answering each recognised one with an ACK byte and turning its code into events on the event
 * aggregator. No background handler or queue takes part here; the whole exchange runs on the
 * caller's thread. Keep-alive timing comes from named custom configuration entries read once in
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Text;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Events;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Devices;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Helpers
{
    /// <summary>
    /// Holds one TcpClient and its stream; both are set by Open, and SendRequest requires the
    /// client to be connected.
    /// </summary>
    class ZalsatecTcpDevice : ZalsatecDevice
    {
        TcpClient _client;
        NetworkStream _networkStream;
        private readonly EcrSdkLogFactory _logger;
        private readonly IEventAggregator _eventAggregator;

        
        /// <summary>
        /// These initial values are overwritten in the constructor, which applies the same 5000 and
        /// 1000 millisecond defaults when no setting is found.
        /// </summary>
        private uint _keepAliveTime = 5000;
        private uint _keepAliveInterval = 1000;
        /// <summary>
        /// Names looked up in the custom configuration list to override the keep-alive time and
        /// interval.
        /// </summary>
        private const string ZalsatecTcpKeepAliveTime = "Zalsatec.TcpKeepAliveTime";
        private const string zalsatecTcpKeepAliveInterval = "Zalsatec.TcpKeepAliveInterval";

        /// <summary>
        /// The keep-alive settings are read here, before CreateClient runs in Open, so each new
        /// socket picks up the configured values; a null posCustomConfigurations makes the lookup
        /// throw.
        /// </summary>
        public ZalsatecTcpDevice(PaymentGatewayDeviceConfiguration deviceConfiguration, IEnumerable<PosCustomConfiguration> posCustomConfigurations, bool disableLRCVerification, bool isDebugMode, EcrSdkLogFactory logger, IEventAggregator eventAggregator) : base(deviceConfiguration, posCustomConfigurations, disableLRCVerification, logger, isDebugMode)

        {
            _configuration = deviceConfiguration;
            _logger = logger;
            _eventAggregator = eventAggregator;
            _keepAliveTime = GetTcpKeepAliveTime(posCustomConfigurations);
            _keepAliveInterval = GetTcpKeepAliveInterval(posCustomConfigurations);
        }

        /// <summary>
        /// Builds a new client on each call, so reopening after Disconnect gets a fresh socket; any
        /// failure is logged with its base exception message and rethrown to the caller.
        /// </summary>
        public override void Open()
        {
            try
            {
                CreateClient();
                _logger?.Invoke(EcrSdkLogLevel.Debug, $"{nameof(ZalsatecTcpDevice)}.{nameof(Open)}()");

                if (_configuration.TcpConfiguration == null)
                {
                    _logger?.Invoke(EcrSdkLogLevel.Error, $"{nameof(ZalsatecTcpDevice)}.{nameof(Open)}(): TCP configuration is not defined");
                }

                if (!_configuration.TcpConfiguration.IpPort.HasValue)
                {
                    _logger?.Invoke(EcrSdkLogLevel.Error, $"{nameof(ZalsatecTcpDevice)}.{nameof(Open)}(): port is not defined");
                }

                _logger?.Invoke(EcrSdkLogLevel.Debug, $"Connecting to {_configuration.TcpConfiguration.IpAddress}:{_configuration.TcpConfiguration.IpPort.Value}");
                // When the port has no value, IpPort.Value throws InvalidOperationException here,
                // which the catch below logs and rethrows; Connect itself blocks until the
                // connection succeeds or fails.
                _client.Connect(_configuration.TcpConfiguration.IpAddress, _configuration.TcpConfiguration.IpPort.Value);

                _logger?.Invoke(EcrSdkLogLevel.Debug, $"{nameof(ZalsatecTcpDevice)}.{nameof(Open)}(): opening network stream");
                // The stream is kept in a field because SendRequest writes and reads through it
                // directly.
                _networkStream = _client.GetStream();

               

            }
            catch (Exception e)
            {

                _logger?.Invoke(EcrSdkLogLevel.Error, e.GetBaseException().Message, null, e);
                throw e;
            }
        }

        /// <summary>
        /// Closing the client also closes the stream obtained from it, so the stream needs no
        /// separate handling.
        /// </summary>
        public override void Disconnect()
        {
            _logger?.Invoke(EcrSdkLogLevel.Debug, $"{nameof(ZalsatecTcpDevice)}.{nameof(Disconnect)}()");
            _client.Close();
        }


        /// <summary>
        /// Configures the new socket before Open connects it.
        /// </summary>
        private void CreateClient()
        {
            _client = new TcpClient();
            // Send and receive timeouts are 121000 ms (121 s), so a blocking Read in SendRequest
            // fails with an IOException if the terminal stays silent that long.
            _client.SendTimeout = 121000;
            _client.ReceiveTimeout = 121000;
            _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // The 12 bytes are the three 32-bit fields the KeepAliveValues control code expects:
            // an enable flag of 1, the idle time before the first probe and the interval between
            // probes, both in milliseconds, in the machine's byte order from BitConverter; the
            // defaults give 1, 5000, 1000.
            byte[] keepAliveData = new byte[12];


            BitConverter.GetBytes((uint)1).CopyTo(keepAliveData, 0);
            BitConverter.GetBytes(_keepAliveTime).CopyTo(keepAliveData, 4);
            BitConverter.GetBytes(_keepAliveInterval).CopyTo(keepAliveData, 8);

            // Handheld interfaces keep the plain keep-alive option set above but skip the custom
            // timing.
            if (_configuration.InterfaceType != PaymentGatewayInterfaceType.Handheld)
            {
                _client.Client.IOControl(IOControlCode.KeepAliveValues, keepAliveData, null);

            }
        }


        /// <summary>
        /// Runs the whole exchange synchronously and returns the parsed final response for codes
        /// 10, 22 and 26; a NAK, an unknown code, a closed connection or a read timeout end it with
        /// an exception.
        /// </summary>
        public override object SendRequest(object request, out string errorMessage)
        {
            errorMessage = null;

            // Requires a prior successful Open; otherwise the request is refused before anything
            // is written.
            if (_client == null || !_client.Connected)
            {
                throw new InvalidOperationException($"TcpClient not connected. Unable to send request.");
            }
            _logger?.Invoke(EcrSdkLogLevel.Debug, $"{nameof(ZalsatecTcpDevice)}.{nameof(SendRequest)}");
            _logger?.Invoke(EcrSdkLogLevel.Debug, $"Preparing to send:\r\n{JsonConvert.SerializeObject(request, Formatting.Indented)}", request);
            var data = Serialize(request);
            _logger?.Invoke(EcrSdkLogLevel.Debug, $"Sent:\r\n{data}");
            // Requests are encoded as UTF-8 here, and replies are decoded the same way below.
            var sourceBytes = Encoding.UTF8.GetBytes(data);


            _networkStream.Write(sourceBytes, 0, sourceBytes.Length);

            // Carries the text of a message whose ETX has not arrived yet from one read to the
            // next.
            string acknowledgeLines = "";
            var buffer = new byte[BUFFER_SIZE];

            // Null until the first leading ACK or NAK is seen; after that only that first value
            // counts, and later chunks starting with ACK or NAK are left intact.
            bool? isAcknowladgeRequest = null;

            //acknowledge goes first
            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionStarted));
            // TransactionStarted above is published before the terminal's ACK is read; this loop
            // ends only by returning a final response or by throwing.
            while (true)
            {
                var size = _networkStream.Read(buffer, 0, BUFFER_SIZE);

                // A read of zero bytes means the terminal closed the connection, which ends the
                // exchange with an IOException.
                if (size == 0)
                {
                    throw new IOException("Connection closed by the terminal before a final response was received.");
                }

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    memoryStream.Write(buffer, 0, size);
                    // Each read is decoded on its own, so one chunk may hold an ACK, several
                    // messages or part of one.
                    var responseData = Encoding.UTF8.GetString(memoryStream.ToArray());

                    if (responseData[0] == ACK || responseData[0] == NAK)
                    {
                        if (isAcknowladgeRequest == null)
                        {
                            // The ACK or NAK character is removed so the remaining text begins
                            // with the message's STX.
                            isAcknowladgeRequest = responseData[0] == ACK;
                            //strip out first char, we don't need it
                            responseData = responseData.Remove(0, 1);
                        }
                    }

                    // The loop below treats pieces that end in ETX as complete and a final piece
                    // without it as partial.
                    var messages = SplitToMessages(responseData, ETX);

                    if (isAcknowladgeRequest != null)
                    {
                        //Acknowledge request
                        if (isAcknowladgeRequest == false)
                        {

                            // A NAK for the request aborts with an exception; nothing else in this
                            // chunk is processed.
                            _logger?.Invoke(EcrSdkLogLevel.Error, "Greška u komunikaciji sa POS terminalom pokušajte ponovno");
                            throw new Exception("Greška u komunikaciji sa POS terminalom pokušajte ponovno");
                        }
                    }

                    foreach (var message in messages)
                    {
                        // A piece without a trailing ETX is saved and the foreach stops, so the
                        // next read's text is appended to it; e.g. STX,'1','0','a' in one read and
                        // 'b',ETX in the next form STX,'1','0','a','b',ETX.
                        if (message[message.Length - 1] != ETX)
                        {
                            acknowledgeLines += message;
                            break;
                        }

                        acknowledgeLines += message;
                        // The saved prefix and this piece form the full message, and the carry is
                        // cleared for the next one.
                        var fullMessage = acknowledgeLines;
                        acknowledgeLines = "";

                        // Drops the final ETX so the text starts with STX and its two-digit code,
                        // which the prefix tests below match.
                        var response = fullMessage.Substring(0, fullMessage.Length - 1);

                        _logger?.Invoke(EcrSdkLogLevel.Debug, fullMessage);

                        if (response.StartsWith("\u000210"))
                        {
                            // Every recognised message, final or intermediate, is answered with
                            // ASCII ACK (0x06); code 10 then publishes its display message and
                            // TransactionCompleted and returns the parsed response.
                            _networkStream.WriteByte(6);
                            var transactionResponse = Deserialize<ZalsatecResponse>(response, _logger);
                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.CustomEvent, transactionResponse.DisplayMessage));

                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionCompleted));

                            return transactionResponse;
                        }
                        else if (response.StartsWith("\u000220"))
                        {
                            // Codes 20 and 25 are intermediate: each is acknowledged, its display
                            // message published, and processing moves on to the next message or
                            // read.
                            var transactionResponse = Deserialize<ZalsatecHoldResponse20>(response, _logger);
                            _networkStream.WriteByte(6);

                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionInProgress, transactionResponse.DisplayMessage));
                        }
                        else if (response.StartsWith("\u000225"))
                        {
                            var transactionResponse = Deserialize<ZalsatecHoldResponse25>(response, _logger);
                            _networkStream.WriteByte(6);

                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.CustomEvent, transactionResponse.DisplayMessage));
                        }
                        else if (response.StartsWith("\u000222"))
                        {
                            // Codes 22 and 26 are failure results returned as objects, not thrown,
                            // after TransactionFailed and TransactionCompleted are published.
                            var transactionResponse = Deserialize<ZalsatecErrorResponse22>(response, _logger);
                            _networkStream.WriteByte(6);
                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionFailed, transactionResponse.DisplayMessage));
                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionCompleted));
                            return transactionResponse;
                        }
                        else if (response.StartsWith("\u000226"))
                        {
                            var transactionResponse = Deserialize<ZalsatecErrorResponse26>(response, _logger);
                            _networkStream.WriteByte(6);
                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionFailed, transactionResponse.DisplayMessage));
                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionCompleted));
                            return transactionResponse;
                        }
                        else
                        {
                            // An unrecognised code gets no ACK; TransactionCompleted is still
                            // published before the exception.
                            _logger?.Invoke(EcrSdkLogLevel.Error, "Neočekivani odgovor");
                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionCompleted));
                            throw new Exception("Neočekivani odgovor");
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Takes the first entry with the keep-alive time name; a missing entry or one without
        /// DecimalValue yields 5000. The cast to uint drops any fraction, so 7500.9 becomes 7500,
        /// and a negative or too-large decimal throws OverflowException.
        /// </summary>
        private uint GetTcpKeepAliveTime(IEnumerable<PosCustomConfiguration> posCustomConfiguration)
        {
            var customConfig = posCustomConfiguration.FirstOrDefault(x => x.Name == ZalsatecTcpKeepAliveTime);
            //set default value if not defined
            uint keepAliveTime = 5000;
            if (customConfig != null)
            {
                if (customConfig.DecimalValue.HasValue)
                {
                    keepAliveTime =(uint) customConfig.DecimalValue.Value;
                }
            }

            return keepAliveTime;
        }
        /// <summary>
        /// Same lookup for the probe interval with a default of 1000, under the same truncation and
        /// overflow rules.
        /// </summary>
        private uint GetTcpKeepAliveInterval(IEnumerable<PosCustomConfiguration> posCustomConfiguration)
        {
            var customConfig = posCustomConfiguration.FirstOrDefault(x => x.Name == zalsatecTcpKeepAliveInterval);
            //set default value if not defined
            uint keepAliveInterval = 1000;
            if (customConfig != null)
            {
                if (customConfig.DecimalValue.HasValue)
                {
                    keepAliveInterval = (uint)customConfig.DecimalValue.Value;
                }
            }

            return keepAliveInterval;
        }

        /// <summary>
        /// Dispose only delegates to Disconnect, which closes the client.
        /// </summary>
        public override void Dispose()
        {
            _logger?.Invoke(EcrSdkLogLevel.Debug, "Dispose()");
            Disconnect();
        }
    }
}
