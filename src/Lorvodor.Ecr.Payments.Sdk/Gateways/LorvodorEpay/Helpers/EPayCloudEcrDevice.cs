/*
 * Drives a payment terminal over a WebSocket as an EPay device. The constructor picks the host,
 * checks the credentials, connects and sends a JSON login. SendRequest then writes one pipe-format
 * request and reads replies until a final one arrives. Messages travel without STX/ETX framing,
 * and each is typed by its first three characters through the base class lookup. Status messages
 * that arrive while waiting are published on the event aggregator, so subscribers see start,
 * progress, PIN and outcome events before SendRequest returns.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Events;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging;
using Newtonsoft.Json;
using System;
using Rebex;
using Rebex.Net;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Models;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless.Messaging;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Helpers
{
    public class EPayCloudEcrDevice : EPayDevice
    {
        private readonly EcrSdkLogFactory _logFactory;
        private readonly IEventAggregator _eventAggregator;

        private WebSocketClient _client;
        private string _host;
        private string _apiKey;
        private string _masterId;
        private string _slaveId;

        private bool _isDebugMode;
        /// <summary>
        /// Wait for each single message, in milliseconds, not for the whole request.
        /// </summary>
        private int _timeoutMs;
        private const int DEFAULT_TIMEOUT_MS = 60000;
        private const string DEFAULT_DEBUG_HOST = "wss://203.0.113.10:522/cloudecr";
        /// <summary>
        /// Connect and login happen here, so a constructed device is already online and any failure
        /// surfaces from the constructor. The host is chosen in this order: the custom URL, then
        /// the debug default when isDebugMode is set, then TcpConfiguration.IpAddress; if none
        /// applies, an exception is thrown. The host is resolved before the API key and master ID
        /// are checked, and slaveId is stored without any check, so it may be null.
        /// </summary>
        public EPayCloudEcrDevice(PaymentGatewayDeviceConfiguration deviceConfiguration, string customWebSocketUrl, string apiKey, string slaveId, int? timeoutSeconds, bool enableWebSocketLogging, bool ignoreSslCertificate, EcrSdkLogFactory logFactory, IEventAggregator eventAggregator, bool isDebugMode)
        {
            Rebex.Licensing.Key = "YOUR_REBEX_LICENSE_KEY";

            _deviceConfiguration = deviceConfiguration;
            _logFactory = logFactory;
            _eventAggregator = eventAggregator;
            _isDebugMode = isDebugMode;
            _apiKey = apiKey;
            _masterId = deviceConfiguration.Cashier;

            _client = new WebSocketClient();
            // Debug mode alone turns certificate checks off, even when ignoreSslCertificate is
            // false.
            if (_isDebugMode || ignoreSslCertificate)
            {
                _client.Settings.SslAcceptAllCertificates = true;
            }

            if (customWebSocketUrl.IsNullOrEmpty())
            {
                if(_isDebugMode)
                {
                    _host = DEFAULT_DEBUG_HOST;
                }
                else if(_deviceConfiguration.TcpConfiguration != null && !_deviceConfiguration.TcpConfiguration.IpAddress.IsNullOrEmpty())
                {
                    _host = _deviceConfiguration.TcpConfiguration.IpAddress;
                }
                else
                {
                    throw new ArgumentNullException("WebSocket URL is not provided");
                }
            }
            else
            {
                _host = customWebSocketUrl;
            }

            if (apiKey.IsNullOrEmpty())
            {
                throw new ArgumentNullException("Api Key is not provided");
            }
            if (_masterId.IsNullOrEmpty())
            {
                throw new ArgumentNullException("Master ID is not provided");
            }
            _slaveId = slaveId;

            // Example: timeoutSeconds 30 gives 30000 ms; null gives the 60000 ms default.
            _timeoutMs = timeoutSeconds.HasValue ? timeoutSeconds.Value * 1000 : DEFAULT_TIMEOUT_MS;

            // Set before Connect, so traffic from the connection onward reaches the SDK log.
            if(enableWebSocketLogging)
            {
                _client.LogWriter = new LorvodorEPayWebSocketLogger(_logFactory);
            }
            
            // No login reply is awaited here; anything the server sends back is read by the first
            // ReceiveMessage call in SendRequest.
            _client.Connect(_host);
            SendLoginRequest(_client);
        }

        /// <summary>
        /// Blocks until one of the final response types in the check below arrives. Each wait lasts
        /// up to _timeoutMs. A steady stream of status messages therefore keeps the call alive,
        /// while a silent gap longer than the timeout throws from ReceiveMessage and ends it.
        /// </summary>
        public override object SendRequest(object request)
        {
            _logFactory?.Invoke(EcrSdkLogLevel.Debug, "EPayCloudEcrDevice.SendRequest");
            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Preparing to send:\r\n{JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.Indented)}");
            // Sent unframed, because the WebSocket frame already marks where the message ends.
            var req = this.Serialize(request, true);
            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Sent:\r\n{req}");
            // Published before the send, so subscribers see it even if Send throws.
            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionStarted));
            _client.Send(req);
            string receivedMessage;
            string identifier;
            Type responseType;
            object response;
            while (true)
            {
                receivedMessage = ReceiveMessage(_client, _timeoutMs);
                if (!receivedMessage.IsNullOrEmpty())
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Received:\r\n{receivedMessage}");
                    // A non-empty message shorter than three characters makes Substring throw; an
                    // identifier with no matching type is skipped and the loop waits again.
                    identifier = receivedMessage.Substring(0, 3);
                    responseType = ResponseIdentifierToType(identifier);
                    if(responseType != null)
                    {
                        response = Deserialize(responseType, receivedMessage, true);
                        // Events are published before the final-type check, so a
                        // TransactionResponse or ErrorMessageResponse raises its outcome event
                        // before it is returned.
                        if (response is UnsolicitedInfoMessage)
                        {
                            var infoMessage = (UnsolicitedInfoMessage)response;
                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionInProgress, infoMessage.Message));
                        }
                        else if (response is UnsolicitedCardReaderStatus)
                        {
                            var infoMessage = (UnsolicitedCardReaderStatus)response;
                            PublishCardReaderStatusEvent(infoMessage);
                        }
                        else if (response is UnsolicitedPinpadMessage)
                            {
                            var infoMessage = (UnsolicitedPinpadMessage)response;
                            PublishPinpadStatusEvent(infoMessage);
                        }
                        else if (response is TransactionResponse)
                        {
                            var infoMessage = (TransactionResponse)response;
                            PublishTransactionResponseEvent(infoMessage);
                        }
                        else if (response is ErrorMessageResponse)
                        {
                            var infoMessage = (ErrorMessageResponse)response;
                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionFailed, infoMessage.Message));
                        }
                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Deserialized response:\r\n{JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented)}");

                        // Only these types end the loop; the unsolicited types handled above keep
                        // it waiting.
                        if (response is TransactionResponse ||
                            response is ErrorMessageResponse ||
                            response is TerminalStatusCheckResponse ||
                            response is TransactionConfirmResponse ||
                            response is TransactionConfirmResponse ||
                            response is BalanceInquiryResponse ||
                            response is ModifyBalanceResponse)
                        {
                            break;
                        }
                    }
                }
            }
            
            return response;
        }

        /// <summary>
        /// Nulling the client makes a second Dispose do nothing; SendRequest after Dispose fails on
        /// the null client.
        /// </summary>
        public override void Dispose()
        {
            if (_client != null)
            {
                _client.Close();
                _client = null;
            }
        }

        #region Private methods

        /// <summary>
        /// Login is plain JSON through Newtonsoft, not the pipe format used by Serialize. The
        /// logged copy has the API key replaced by "***", and only the real request is sent. Errors
        /// are logged at Error level and rethrown to the constructor.
        /// </summary>
        private void SendLoginRequest(WebSocketClient client)
        {
            try
            {
                var request = new LoginRequest()
                {
                    ApiKey = _apiKey,
                    ConnectMasterId = _masterId,
                    SlaveDeviceId = _slaveId
                };
                var serializedRequest = Newtonsoft.Json.JsonConvert.SerializeObject(request);
                var loggedRequest = Newtonsoft.Json.JsonConvert.SerializeObject(new LoginRequest()
                {
                    ApiKey = "***",
                    ConnectMasterId = _masterId,
                    SlaveDeviceId = _slaveId
                });
                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"SendLoginRequest:\r\n{loggedRequest}");
                client.Send(serializedRequest);
            }
            catch(Exception ex)
            {
                _logFactory?.Invoke(EcrSdkLogLevel.Error, ex.ToString(), null, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the next text message, or logs and throws an Exception with message "Timeout" if
        /// none arrives within the timeout; that exception ends SendRequest's loop.
        /// </summary>
        private string ReceiveMessage(WebSocketClient client, int timeout)
        {
            if (client.Poll(timeout))
            {
                return client.Receive<string>();
            }

            _logFactory?.Invoke(EcrSdkLogLevel.Error, "Timeout");
            throw new Exception("Timeout");
        }

        #endregion

        #region Private methods
        /// <summary>
        /// V1 and V2 codes are looked up separately, so one message can publish zero, one or two
        /// TransactionInProgress events; null or unknown codes publish nothing.
        /// </summary>
        private void PublishCardReaderStatusEvent(UnsolicitedCardReaderStatus infoMessage)
        {
            string statusV1Message;
            if(infoMessage.Status != null && CardReaderStatusesV1.Messages.TryGetValue(infoMessage.Status, out statusV1Message))
            {
                _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionInProgress, message: statusV1Message));
            }
            string statusV2Message;
            if(infoMessage.StatusV2 != null && CardReaderStatusesV2.Messages.TryGetValue(infoMessage.StatusV2, out statusV2Message))
            {
                _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionInProgress, message: statusV2Message));
            }
        }

        /// <summary>
        /// Only codes found in PinPadStatuses publish. A code found there but not among 1, 2, 4, 5,
        /// 6 or 7 falls back to CustomEvent, still carrying the looked-up text.
        /// </summary>
        private void PublishPinpadStatusEvent(UnsolicitedPinpadMessage infoMessage)
        {
            if (infoMessage.Status != null && PinPadStatuses.Messages.TryGetValue(infoMessage.Status, out string pinpadStatusMessage))
            {
                var eventType = infoMessage.Status switch
                {
                    "1" => EcrDeviceEventType.TransactionFailed,
                    "2" => EcrDeviceEventType.WaitingForUserInput,
                    "4" => EcrDeviceEventType.TransactionCanceled,
                    "5" => EcrDeviceEventType.WaitingForUserInput,
                    "6" => EcrDeviceEventType.TransactionInProgress,
                    "7" => EcrDeviceEventType.WaitingForUserInput,
                    _ => EcrDeviceEventType.CustomEvent
                };

                _eventAggregator.Publish(new EcrDeviceEvent(eventType, pinpadStatusMessage));
            }
        }

        /// <summary>
        /// A known PINEventStatus always publishes PinOk, and the transaction status can add a
        /// second event. Statuses 3 and 4 both give a CustomEvent with no message; any other
        /// status, or null, adds nothing.
        /// </summary>
        private void PublishTransactionResponseEvent(TransactionResponse infoMessage)
        {
            if (infoMessage.PINEventStatus != null && PINEventStatus.Messages.TryGetValue(infoMessage.PINEventStatus, out string stringStatus))
            {
                _eventAggregator.Publish(new EcrDeviceEvent(message: stringStatus, type: EcrDeviceEventType.PinOk));
            }
            if(infoMessage.TransactionStatus != null)
            {
                switch(infoMessage.TransactionStatus)
                {
                    case "1":       //Transaction successful
                        _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionCompleted));
                        return;
                    case "2":
                        _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionFailed));
                        return;
                    case "3":
                        _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.CustomEvent));
                        return;
                    case "4":
                        _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.CustomEvent));
                        return;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Sends Rebex WebSocket log output to the SDK log delegate at Debug level; a null delegate
    /// drops the messages.
    /// </summary>
    public class LorvodorEPayWebSocketLogger : LogWriterBase
    {
        private EcrSdkLogFactory _logger;
        public LorvodorEPayWebSocketLogger(EcrSdkLogFactory logger)
        {
            _logger = logger;
        }

        protected override void WriteMessage(string message)
        {
            _logger?.Invoke(EcrSdkLogLevel.Debug, message);
        }
    }
}
