/*
 * Drives a payment terminal over a serial port: the constructor opens the port, and SendRequest
 * writes one serialized request as UTF-8 and then blocks, reading until a final response arrives.
 * Incoming bytes are cut into messages at the ETX character, and a fragment without ETX is carried
 * over to the next read. Each complete message is typed by its identifier, deserialized and turned
 * into EcrDeviceEvent notifications through the event aggregator. Informational messages only
 * raise events, while transaction, error, status-check, confirm and balance responses end the loop
 * and are returned. Dispose closes and releases the port, after which SendRequest can no longer be
 * used.
 */
using System;
using System.IO;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Events;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;
using RJCP.IO.Ports;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Helpers
{
    internal class EPaySerialDevice : EPayDevice
    {
        /// <summary>
        /// Opened in the constructor and set to null by Dispose, so SendRequest must not be called
        /// after Dispose.
        /// </summary>
        private SerialPortStream _serialPortStream;
        private IEventAggregator _eventAggregator;
        private EcrSdkLogFactory _logger;

        public EPaySerialDevice(PaymentGatewayDeviceConfiguration deviceConfiguration, EcrSdkLogFactory logger, IEventAggregator eventAggregator)
        {
            _deviceConfiguration = deviceConfiguration;
            _eventAggregator = eventAggregator;
            _logger = logger;

            // The \\.\ prefix is the Windows device path form, which also reaches ports above
            // COM9; for example, ComPort 12 gives \\.\COM12. The line settings are fixed at 115200
            // baud, 8 data bits, no parity and one stop bit.
            _serialPortStream = new SerialPortStream($"\\\\.\\COM{deviceConfiguration.SerialConfiguration.ComPort}", 115200, 8, Parity.None, StopBits.One);
            // Bounds each blocking Read in SendRequest to 31000 ms without data, which is the only
            // time limit on its response loop.
            _serialPortStream.ReadTimeout = 31000;
            // The port is opened eagerly, so a missing or busy COM port makes construction throw.
            _serialPortStream.Open();
        }

        public override object? SendRequest(object request)
        {
            _logger?.Invoke(Enums.EcrSdkLogLevel.Information, "EPaySerialDevice.SendRequest", null, null);
            // The request is logged as JSON before it is serialized, and the wire form is logged
            // on its own after serialization.
            _logger?.Invoke(Enums.EcrSdkLogLevel.Information, $"Preparing to send:\r\n{JsonConvert.SerializeObject(request, Formatting.Indented)}", null, null);
            // Serialize the request
            string messageToSend = Serialize(request, false);
            
            _logger?.Invoke(Enums.EcrSdkLogLevel.Information, $"Preparing to send:\r\n{$"Sent:\r\n{messageToSend}"}", null, null);
            // Send the request
            var sendBytes = System.Text.Encoding.UTF8.GetBytes(messageToSend);
            _serialPortStream.Write(sendBytes, 0, sendBytes.Length);

            // Wait for response
            string receivedMessage = "";

            // Raised after the request is written and before any reply is read.
            _eventAggregator.Publish(new EcrDeviceEvent(Enums.EcrDeviceEventType.TransactionStarted));

            // The loop ends only by returning a final response, or by an exception from Read,
            // parsing or deserialization.
            while (true)
            {
                var receivedBytes = new byte[BUFFER_SIZE];

                // One read may return part of a message, several messages, or both, so message
                // edges do not line up with reads.
                int receivedBytesCount = _serialPortStream.Read(receivedBytes, 0, BUFFER_SIZE);

                // Convert byte array to string
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(receivedBytes, 0, receivedBytesCount);

                    var response = System.Text.Encoding.UTF8.GetString(ms.ToArray());

                    // For some messages, the response can contain more than one message sent together in one batch
                    // Batch of messages is always closed with the 3 (Message-End character) - do not alter or close with any other character!
                    // When this happens, this should be considered as one batch and processed as such
                    var messages = SplitToMessages(response, ETX);
                    // For example, a read yielding "A<ETX>B" processes A, keeps "B" in
                    // receivedMessage and stops; a next read of "C<ETX>" is joined into "BC<ETX>"
                    // and processed.
                    foreach (var message in messages)
                    {
                        // Continue only if batch is closed
                        if (message[message.Length - 1] != ETX)
                        {
                            // The unterminated piece is treated as the tail of this chunk, and
                            // break skips any pieces after it until more bytes arrive.
                            receivedMessage += message;
                            break;
                        }

                        // Adding finished batch to the previously aggregated messages so no data is lost
                        var receivedMessageToProcess = receivedMessage + message;

                        // Clearing previous data
                        receivedMessage = "";

                        _logger?.Invoke(Enums.EcrSdkLogLevel.Information, $"Received:\r\n{receivedMessageToProcess}", null, null);

                        // Parsing identifier code from string
                        string identifier = receivedMessageToProcess.Substring(1, 3);

                        // Convert value of identifierCode into message Type
                        System.Type type = ResponseIdentifierToType(identifier);

                        // A message with an identifier that maps to no type is dropped, and
                        // reading goes on.
                        if (type != null)
                        {
                            // Deserialize this particular message
                            object infoMessage = Deserialize(type, receivedMessageToProcess, false);

                            // Informational message
                            if (infoMessage is UnsolicitedInfoMessage infoM) {
                                _eventAggregator.Publish(new EcrDeviceEvent(Enums.EcrDeviceEventType.TransactionInProgress, infoM.Message));
                            }
                            // Card reader status message
                            else if (infoMessage is UnsolicitedCardReaderStatus cardReaderStatus) {
                                PublishCardReaderStatusEvent(cardReaderStatus);
                            }
                            // Unsolicited pinpad message
                            else if (infoMessage is UnsolicitedPinpadMessage pinpadMessage) {
                                PublishPinpadStatusEvent(pinpadMessage);
                            }
                            // Transaction response
                            else if (infoMessage is TransactionResponse transactionResponse) {
                                // Transaction responses publish their events here before the check
                                // below returns them.
                                PublishTransactionResponseEvent(transactionResponse);
                            }
                            // Transaction error response (like missing parameter or something)
                            else if (infoMessage is ErrorMessageResponse errorMessage) {
                                _eventAggregator.Publish(new EcrDeviceEvent(Enums.EcrDeviceEventType.TransactionFailed, errorMessage.Message));
                            }

                            // Messages of any other type, including the unsolicited ones handled
                            // above, fall through and the loop reads again.
                            if(
                                infoMessage is TransactionResponse ||
                                infoMessage is ErrorMessageResponse ||
                                infoMessage is TerminalStatusCheckResponse ||
                                infoMessage is TransactionConfirmResponse ||
                                infoMessage is TransactionConfirmResponse ||
                                infoMessage is LorvodorEpayOfflineCashless.Messaging.BalanceInquiryResponse || 
                                infoMessage is LorvodorEpayOfflineCashless.Messaging.ModifyBalanceResponse)
                            {
                                // The caller receives the deserialized message object and must
                                // test or cast its type.
                                return infoMessage;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The V1 and V2 status fields are looked up in separate tables, so one message can raise
        /// two TransactionInProgress events. A code missing from its table, or a null field, raises
        /// nothing.
        /// </summary>
        private void PublishCardReaderStatusEvent(UnsolicitedCardReaderStatus infoMessage)
        {
            if (infoMessage.Status != null && CardReaderStatusesV1.Messages.TryGetValue(infoMessage.Status, out var message))
            {
                _eventAggregator.Publish(new EcrDeviceEvent(Enums.EcrDeviceEventType.TransactionInProgress, message));
            }

            if (infoMessage.StatusV2 != null && CardReaderStatusesV2.Messages.TryGetValue(infoMessage.StatusV2, out var messageV2))
            {
                _eventAggregator.Publish(new EcrDeviceEvent(Enums.EcrDeviceEventType.TransactionInProgress, messageV2));
            }
        }

        private void PublishPinpadStatusEvent(UnsolicitedPinpadMessage infoMessage)
        {
            if (infoMessage.Status != null && PinPadStatuses.Messages.TryGetValue(infoMessage.Status, out var message))
            {
                // Only codes present in PinPadStatuses.Messages get this far. Table codes not
                // listed here become CustomEvent; for example, "5" gives WaitingForUserInput with
                // the table's text.
                Enums.EcrDeviceEventType eventType = infoMessage.Status switch
                {
                    "1" => Enums.EcrDeviceEventType.TransactionFailed,
                    "2" => Enums.EcrDeviceEventType.WaitingForUserInput,
                    "4" => Enums.EcrDeviceEventType.TransactionCanceled, // Aborted by operator
                    "5" => Enums.EcrDeviceEventType.WaitingForUserInput, // Incorrect PIN
                    "6" => Enums.EcrDeviceEventType.TransactionInProgress, // One more try
                    "7" => Enums.EcrDeviceEventType.WaitingForUserInput, // Press green or red button
                    _ => Enums.EcrDeviceEventType.CustomEvent,
                };
                _eventAggregator.Publish(new EcrDeviceEvent(eventType, message));
            }
        }

        private void PublishTransactionResponseEvent(TransactionResponse infoMessage)
        {
            // A known PIN status is reported as PinOk with its text before the transaction outcome
            // event.
            if (infoMessage.PINEventStatus != null && PINEventStatus.Messages.TryGetValue(infoMessage.PINEventStatus, out var message))
            {
                _eventAggregator.Publish(new EcrDeviceEvent(Enums.EcrDeviceEventType.PinOk, message));
            }

            Enums.EcrDeviceEventType eventType;
            // For example, "2" publishes TransactionFailed with no message text. "3" and "4" both
            // map to CustomEvent, and any other value, including null, publishes nothing more.
            switch (infoMessage.TransactionStatus)
            {
                case "1":
                    eventType = Enums.EcrDeviceEventType.TransactionCompleted;
                    break;
                case "2":
                    eventType = Enums.EcrDeviceEventType.TransactionFailed;
                    break;
                case "3":
                    eventType = Enums.EcrDeviceEventType.CustomEvent;
                    break;
                case "4":
                    eventType = Enums.EcrDeviceEventType.CustomEvent;
                    break;
                default:
                    return;
            }
            _eventAggregator.Publish(new EcrDeviceEvent(eventType));
        }

        /// <summary>
        /// Close and Dispose sit in separate try blocks, so a failing Close still lets Dispose run.
        /// Errors are logged and not rethrown, and a second call does nothing because the field is
        /// already null.
        /// </summary>
        public override void Dispose()
        {
            if (_serialPortStream != null)
            {
                _logger?.Invoke(Enums.EcrSdkLogLevel.Information, "EPaySerialDevice.Disconnect()", null, null);
                try
                {
                    if (_serialPortStream.IsOpen)
                    {
                        _serialPortStream.Close();
                        _logger?.Invoke(Enums.EcrSdkLogLevel.Information, "Serial port closed successfully.", null, null);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Invoke(Enums.EcrSdkLogLevel.Error, $"Error closing serial port: {ex.ToString()}", null, null);
                }

                try
                {
                    _serialPortStream.Dispose();
                    _logger?.Invoke(Enums.EcrSdkLogLevel.Information, "Serial port disposed successfully.", null, null);
                }
                catch (Exception ex)
                {
                    _logger?.Invoke(Enums.EcrSdkLogLevel.Error, $"Error disposing serial port: {ex.ToString()}", null, null);
                }
                finally
                {
                    _serialPortStream = null; // Ensure we don't try to reuse the instance
                }
            }
        }
    }
}
