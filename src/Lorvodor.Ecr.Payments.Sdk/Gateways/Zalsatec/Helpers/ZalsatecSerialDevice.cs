/*
 * Drives a payment terminal over a serial COM port: Open creates and opens the port and hooks its
 * data and error events, and Disconnect or Dispose unhooks and releases it. SendRequest writes one
 * serialized request, then calls the acknowledgement wait followed by repeated transaction waits,
 * and turns each terminal message code into events published through the event aggregator. The
 * DataReceived handler runs on the port's event thread, assembles the incoming text, answers each
 * framed message with ACK or NAK after an LRC check, and puts ACK/NAK results and payloads into
 * the shared _responseQueue under a lock. Open must run before SendRequest, since both use the
 * port field it sets.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;
using Newtonsoft.Json;
using RJCP.IO.Ports;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Events;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Devices;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Helpers
{
    /// <summary>
    /// Serial variant of the device; all port state lives in _serialPortStream, which is null
    /// before Open and after Disconnect.
    /// </summary>
    class ZalsatecSerialDevice : ZalsatecDevice
    {
        /// <summary>
        /// Set by Open and cleared by Disconnect; the data handler and SendRequest both read and
        /// write through it.
        /// </summary>
        SerialPortStream _serialPortStream;
        private readonly EcrSdkLogFactory _logger;
        private readonly IEventAggregator _eventAggregator;
        private readonly PaymentGatewayDeviceConfiguration _deviceConfiguration;

        /// <summary>
        /// Only stores the collaborators; no port is created until Open, so constructing an
        /// instance touches no hardware.
        /// </summary>
        public ZalsatecSerialDevice(PaymentGatewayDeviceConfiguration deviceConfiguration, IEnumerable<PosCustomConfiguration> posCustomConfigurations, bool disableLRCVerification, bool isDebugMode, EcrSdkLogFactory logger, IEventAggregator eventAggregator) : base(deviceConfiguration, posCustomConfigurations, disableLRCVerification, logger, isDebugMode)
        {
            _logger = logger;
            _eventAggregator = eventAggregator;
            _deviceConfiguration = deviceConfiguration;
        }

        public override void Dispose()
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, $"{nameof(ZalsatecSerialDevice)}.Dispose()");
            Disconnect();
        }

        /// <summary>
        /// A new stream object is built on every call and replaces whatever the field held before.
        /// </summary>
        public override void Open()
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, $"{nameof(ZalsatecSerialDevice)}.Open()");
            // The device path takes the form \\.\COMn from the configured port number, so ComPort
            // 3 opens \\.\COM3; line settings are fixed at 9600 baud, 8 data bits, no parity and
            // one stop bit.
            _serialPortStream = new SerialPortStream(String.Format(@"\\.\COM{0}", _deviceConfiguration.SerialConfiguration.ComPort), 9600, 8, Parity.None, StopBits.One);
            // The port uses the same Encoding that SendRequest uses to turn the request into
            // bytes, so reads and writes agree on character mapping.
            _serialPortStream.Encoding = Encoding;

            _serialPortStream.Open();

            // Handlers are attached only after Open succeeds, so a failed Open leaves no
            // subscriptions behind.
            _serialPortStream.DataReceived += _serialPortStream_DataReceived;
            _serialPortStream.ErrorReceived += _serialPortStream_ErrorReceived;
        }

        /// <summary>
        /// Does nothing once the field is null, so repeated calls are harmless, which is also why
        /// Dispose can simply delegate here.
        /// </summary>
        public override void Disconnect()
        {

            if (_serialPortStream != null)
            {
                _logger?.Invoke(EcrSdkLogLevel.Information, $"{nameof(ZalsatecSerialDevice)}.Disconnect()");

                // Handlers are detached first so no data or error callback runs against a port
                // that is closing or already disposed.
                _serialPortStream.ErrorReceived -= _serialPortStream_ErrorReceived;
                _serialPortStream.DataReceived -= _serialPortStream_DataReceived;

                // Close and Dispose sit in separate try blocks so a failure while closing still
                // lets disposal be attempted; each error is only logged.
                try
                {
                    if (_serialPortStream.IsOpen)
                    {
                        _serialPortStream.Close();
                        _logger?.Invoke(EcrSdkLogLevel.Information, "Serial port closed successfully.");
                    }
                }
                catch (Exception e)
                {
                    _logger?.Invoke(EcrSdkLogLevel.Error, $"Error closing serial port: {e.ToString()}");
                }

                try
                {
                    // Dispose serial port - this will attempt to close it automatically
                    _serialPortStream.Dispose();
                    _logger?.Invoke(EcrSdkLogLevel.Information, "Serial port disposed successfully.");
                }
                catch (Exception e)
                {
                    _logger?.Invoke(EcrSdkLogLevel.Error, $"Error disposing serial port: {e.ToString()}");
                }
                finally
                {
                    // Clearing the field in finally marks the device as disconnected even if
                    // Dispose threw, so a later Disconnect is a no-op and a later Open starts
                    // fresh.
                    _serialPortStream = null; // Ensure stream is marked for garbage collection
                }
            }
        }

        /// <summary>
        /// Only logs the serial error type; it adds nothing to _responseQueue.
        /// </summary>
        void _serialPortStream_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            if (e != null)
            {
                _logger?.Invoke(EcrSdkLogLevel.Error, $"{nameof(ZalsatecSerialDevice)}.ErrorReceived(): " + e.EventType.ToString());
            }
        }

        /// <summary>
        /// Raised when data arrives; reads everything currently available into one string, handles
        /// a leading ACK or NAK, then validates and acknowledges a framed message.
        /// </summary>
        void _serialPortStream_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, $"{nameof(ZalsatecSerialDevice)}.{nameof(SendRequest)}");
            
            var input = new StringBuilder();
            var dataIn = new char[4096];


            // The first read takes up to 4096 characters; later reads append to the same builder.
            var length = _serialPortStream.Read(dataIn, 0, dataIn.Length);
            input.Append(dataIn, 0, length);

            // The condition groups as BytesToRead > 0 || (input non-empty && frame incomplete), so
            // reading continues while bytes are buffered or until StxEtxFrame.IsComplete accepts
            // the accumulated text.
            while (_serialPortStream.BytesToRead > 0 || input.Length > 0 && !StxEtxFrame.IsComplete(input.ToString())) //End of text, at the end of pos transaction
            {
                length = _serialPortStream.Read(dataIn, 0, dataIn.Length);
                input.Append(dataIn, 0, length);
            }

            _logger?.Invoke(EcrSdkLogLevel.Debug, $"Received response: {input}");

            // The lock guards _responseQueue because this handler runs on the port's event thread
            // while the queue is shared with the rest of the device.
            lock (_responseQueue)
            {
                // A leading ACK means the terminal accepted the last request: a success entry is
                // queued, and if more text followed in the same read the ACK is stripped so the
                // rest is handled as a framed message.
                if (input.ToString()[0] == ACK)
                {
                    _responseQueue.Enqueue(new DeviceResponse
                    {
                        SentSuccesfully = true
                    });

                    if (input.Length == 1)
                        return;

                    input.Remove(0, 1);
                }
                else if (input.ToString()[0] == NAK)
                {
                    // A leading NAK queues a failed-send entry and ends processing; anything after
                    // the NAK in this read is dropped.
                    _responseQueue.Enqueue(new DeviceResponse
                    {
                        SentSuccesfully = false
                    });

                    return;
                }
            }
            
            //Normal packet
            if (input.Length > 2 && input.ToString()[input.Length - 2] == ETX)
            {
                // The enclosing test expects ETX in the second-to-last position because one LRC
                // character follows it; e.g. STX,'1','0','X',ETX,LRC has length 6 with ETX at
                // index 4. Only frames that VerifyMessageLRC accepts are acknowledged and queued.
                if (VerifyMessageLRC(input.ToString()))
                {
                    // ACK is written and flushed before the payload is queued, so the terminal
                    // gets its acknowledgement before SendRequest can act on the message.
                    _serialPortStream.Write(ACK.ToString());
                    _serialPortStream.Flush();

                    lock (_responseQueue)
                    {
                        _responseQueue.Enqueue(new DeviceResponse
                        {
                            Response = input.ToString().Remove(input.Length - 2)
                        });
                    }
                }
                else
                {
                    // On a failed LRC check the terminal gets NAK and nothing is queued for this
                    // frame.
                    _serialPortStream.Write(NAK.ToString());
                    _serialPortStream.Flush();

                    _logger?.Invoke(EcrSdkLogLevel.Error, "LRC check failed");
                    return;
                }

            }
            else
            {
                // Text without ETX in the second-to-last position is logged and discarded; no ACK
                // or NAK is sent back.
                _logger?.Invoke(EcrSdkLogLevel.Error, "Incomplete message received!");

                return;
            }

        }

        /// <summary>
        /// Sends one request and waits for the exchange to finish: a null acknowledgement sets
        /// errorMessage and returns null, a NAK throws, and after an ACK it loops over transaction
        /// messages until a final code arrives.
        /// </summary>
        public override object SendRequest(object request, out string errorMessage)
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, $"{nameof(ZalsatecSerialDevice)}.{nameof(SendRequest)}");
            errorMessage = null;

            var data = Serialize(request);
            // Uses the same Encoding that Open assigned to the port.
            var sourceBytes = Encoding.GetBytes(data);

            _logger?.Invoke(EcrSdkLogLevel.Debug, $"Sending request: {data}");

            _serialPortStream.Write(sourceBytes, 0, sourceBytes.Length);
            _serialPortStream.Flush();

            // A null result here is treated as the terminal not answering at all.
            var acknowledge = WaitForAcknowledgeResponse();

            if (acknowledge != null)
            {
                if (acknowledge.SentSuccesfully)
                {
                    // TransactionStarted is published only after the terminal has accepted the
                    // request.
                    _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionStarted));
                    DeviceResponse response;

                    // Code 10 returns from inside this loop; codes 20 and 25 and null results keep
                    // it waiting; any other code leaves it for the checks below.
                    do 
                    {
                        response = WaitForTransactionResponse();

                        if (response != null)
                        {
                            // Code 10 is the final successful result: its display message is
                            // published as a custom event, then TransactionCompleted, and the
                            // parsed response is returned.
                            if (response.Response.StartsWith("\u000210"))
                            {
                                //Transaction normal completed

                                var transactionResponse = Deserialize<ZalsatecResponse>(response.Response, _logger);
                                _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.CustomEvent, transactionResponse.DisplayMessage));
                                _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionCompleted));
                                return transactionResponse;
                            }
                            else if (response.Response.StartsWith("\u000220"))
                            {
                                // Code 20 reports progress with its display message and keeps the
                                // loop waiting.
                                var transactionResponse = Deserialize<ZalsatecHoldResponse20>(response.Response, _logger);
                                _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionInProgress, transactionResponse.DisplayMessage));
                            }
                            else if (response.Response.StartsWith("\u000225"))
                            {
                                // Code 25 publishes its display message as a custom event and also
                                // keeps waiting.
                                var transactionResponse = Deserialize<ZalsatecHoldResponse25>(response.Response, _logger);
                                _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.CustomEvent, transactionResponse.DisplayMessage));
                            }
                        }
                    }
                    // Null responses and codes 20 and 25 repeat the wait; anything else reaches
                    // the final-code checks below.
                    while (response == null || response.Response.StartsWith("\u000220") ||
                           response.Response.StartsWith("\u000225"));

                    //erorr message from the api
                    if (response.Response.StartsWith("\u000222"))
                    {
                        // Codes 22 and 26 are failure results: each publishes TransactionFailed
                        // with the display message, then TransactionCompleted, and returns the
                        // parsed error object instead of throwing.
                        var transactionResponse = Deserialize<ZalsatecErrorResponse22>(response.Response, _logger);
                        _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionFailed, transactionResponse.DisplayMessage));
                        _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionCompleted));
                        return transactionResponse;
                    }
                    else if (response.Response.StartsWith("\u000226"))
                    {
                        var transactionResponse = Deserialize<ZalsatecErrorResponse26>(response.Response, _logger);
                        _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionFailed, transactionResponse.DisplayMessage));
                        _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionCompleted));
                        return transactionResponse;
                    }
                    else
                    {
                        // Any other code still publishes TransactionCompleted before throwing, so
                        // listeners see the transaction end even on an unrecognised reply.
                        _logger?.Invoke(EcrSdkLogLevel.Error, $"{nameof(ZalsatecSerialDevice)}.{nameof(SendRequest)}: Neočekivani odgovor");
                        _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionCompleted));
                        throw new Exception("Neočekivani odgovor");
                    }

                }
                else
                {
                    // A NAK from the terminal becomes an exception rather than an errorMessage,
                    // unlike the no-answer case below.
                    _logger?.Invoke(EcrSdkLogLevel.Error, $"{nameof(ZalsatecSerialDevice)}.{nameof(SendRequest)}: Greška u komunikaciji sa POS terminalom pokušajte ponovno");
                    throw new Exception("Greška u komunikaciji sa POS terminalom pokušajte ponovno");
                }
            }
            else
            {
                _logger?.Invoke(EcrSdkLogLevel.Error, "POS Terminal nije vratio odgovor. Transakcija je otkazana");
                // Only this path sets errorMessage; the NAK and unexpected-reply paths throw.
                errorMessage = "POS Terminal nije vratio odgovor. Transakcija je otkazana";
                return null;
            }
        }
    }
}
