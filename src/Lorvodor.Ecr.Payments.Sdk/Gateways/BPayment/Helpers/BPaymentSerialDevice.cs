/*
 * Exchanges requests and responses with a payment terminal over a serial port, using STX…ETX
 * frames followed by an XOR checksum character. SendRequest turns a request object into a frame by
 * reflecting over its EcrFieldAttribute-marked properties, writes it, then waits first for an
 * ACK/NAK and then for a transaction frame. Both kinds of reply come in through the DataReceived
 * handler, which pushes DeviceResponse items into a shared, locked queue that the two wait methods
 * poll. Response frames are mapped back onto typed objects using the same attribute ordering. Open
 * must run before SendRequest, and Dispose detaches the handlers and closes the port.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Devices;
using Newtonsoft.Json;
using RJCP.IO.Ports;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Helpers
{
    public class BPaymentSerialDevice : IDisposable
    {
        /// <summary>
        /// Used to encode outgoing frames and to turn the LRC byte into a character and back. Open
        /// copies it onto the stream, so a change made after Open does not reach the port's own
        /// text reads and writes.
        /// </summary>
        public Encoding Encoding { get; set; } 
        /// <summary>
        /// Seconds that each acknowledgement attempt waits. Both constructors overwrite this
        /// initializer with 10 in debug mode and 1 otherwise.
        /// </summary>
        public int AcknowledgeTimeout = 1;
        /// <summary>
        /// Number of acknowledgement attempts, so the default total wait for ACK/NAK is about 3 × 1
        /// s = 3 s.
        /// </summary>
        public int AcknowledgeRetryCount = 3;
        /// <summary>
        /// Seconds allowed for each transaction frame; the limit starts again after every hold
        /// frame that SendRequest skips.
        /// </summary>
        public int TransactionResponseTimeout = 130;
        public const char STX = (char)2;
        public const char ETX = (char)3;
        public const char ACK = (char)6;
        public const char NAK = (char)21;
        public const char FS = (char)28;
        public const char RS = (char)30;
        /// <summary>
        /// When true, Serialize writes two leading STX characters. The checksum does not change
        /// because CalculateMessageLRC trims every leading STX.
        /// </summary>
        public bool SendExtraSTXCharacter;
        /// <summary>
        /// Replaces FS between fields in both Serialize and Deserialize, so both sides of a message
        /// must use the same value.
        /// </summary>
        public char? CustomFieldSeparator;
        public char? CustomRecordSeparator;
        private bool _isDebugMode;
        private SerialPortStream _serialPortStream;
        /// <summary>
        /// Shared between the serial event thread, which enqueues, and the waiting caller, which
        /// dequeues. ACK/NAK markers and data frames go in the same queue in arrival order.
        /// </summary>
        private Queue<DeviceResponse> _responseQueue = new Queue<DeviceResponse>();
        private EcrSdkLogFactory _logFactory;

        /// <summary>
        /// Builds a Windows device path, for example port 3 becomes "\\.\COM3". The port is not
        /// opened until Open is called.
        /// </summary>
        public BPaymentSerialDevice(int ComPort, int BaudRate, Parity Parity, int DataBits, StopBits StopBits, bool isDebugMode, EcrSdkLogFactory logFactory = null)
        {
            _serialPortStream = new SerialPortStream("\\\\.\\COM" + ComPort, BaudRate, DataBits, Parity, StopBits);
            Encoding = System.Text.Encoding.GetEncoding("iso-8859-2");
            SendExtraSTXCharacter = true;

            _isDebugMode = isDebugMode;
            AcknowledgeTimeout = isDebugMode ? 10 : 1;
            _logFactory = logFactory;
        }

        /// <summary>
        /// Same as the full constructor, with fixed 9600 baud, 8 data bits, no parity and one stop
        /// bit.
        /// </summary>
        public BPaymentSerialDevice(int ComPort, bool isDebugMode, EcrSdkLogFactory logFactory = null)
        {
            _serialPortStream = new SerialPortStream("\\\\.\\COM" + ComPort, 9600, 8, Parity.None, StopBits.One);
            Encoding = System.Text.Encoding.GetEncoding("iso-8859-2");
            SendExtraSTXCharacter = true;
           
            _isDebugMode = isDebugMode;
            AcknowledgeTimeout = isDebugMode ? 10 : 1;
            _logFactory = logFactory;
        }

        public void Open()
        {
            // Set before opening so that the stream's character reads and writes use the same code
            // page as the LRC calculation.
            _serialPortStream.Encoding = Encoding; 
            _serialPortStream.Open();
            _serialPortStream.DataReceived += _serialPortStream_DataReceived;
            _serialPortStream.ErrorReceived += _serialPortStream_ErrorReceived;
        }

        public void ReOpen()
        {
            // The replacement stream is built from the old one's settings before Dispose closes
            // it. Exceptions from Dispose are swallowed so that the reopen still goes ahead.
            var reopened = new SerialPortStream(_serialPortStream.PortName, _serialPortStream.BaudRate, _serialPortStream.DataBits, _serialPortStream.Parity, _serialPortStream.StopBits);
            try
            {
                this.Dispose();
            }
            catch { }

            _serialPortStream = reopened;
            this.Open();
        }

        private void _serialPortStream_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Collects a burst of received characters into one string, then sorts it: a leading ACK or
        /// NAK becomes an acknowledgement item, and a frame with a valid LRC is answered with ACK
        /// and queued.
        /// </summary>
        private void _serialPortStream_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            StringBuilder builder = new StringBuilder();
            char[] buffer = new char[4096];
            int count = _serialPortStream.Read(buffer, 0, buffer.Length);
            builder.Append(buffer, 0, count);

            // Because && binds tighter than ||, reading continues while bytes are pending, or
            // while the collected text is non-empty and StxEtxFrame.IsComplete still rejects it.
            while (_serialPortStream.BytesToRead > 0 || builder.Length > 0 && !StxEtxFrame.IsComplete(builder.ToString()))
            {
                count = _serialPortStream.Read(buffer, 0, buffer.Length);
                builder.Append(buffer, 0, count);
            }
            
            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Received response: {builder}");

            lock (_responseQueue)
            {
                // A leading ACK is queued as a success and removed from the text. If a frame
                // arrived in the same read, processing goes on with it; for example
                // "\x06\x02…\x03L" yields an ACK item followed by a frame item.
                if (builder.ToString()[0] == ACK)
                {
                    _responseQueue.Enqueue(new DeviceResponse()
                    {
                        SentSuccesfully = true
                    });
                    builder.Remove(0, 1);
                    if (builder.Length == 0)
                    {
                        return;
                    }
                }
                else if (builder.ToString()[0] == NAK)
                {
                    // A NAK is queued as a failure, and anything received after it in the same
                    // read is discarded.
                    _responseQueue.Enqueue(new DeviceResponse() {
                        SentSuccesfully = false
                    });
                    return;
                }
            }

            if (_isDebugMode)
            {
                File.WriteAllText(@"C:\tests\BPaymentResponse.txt", builder.ToString());
            }

            // A complete frame must end with ETX followed by exactly one LRC character, so ETX
            // sits at Length-2.
            if (builder.Length > 2 && builder.ToString()[builder.Length - 2] == ETX)
            {
                // The queued text has ETX and the LRC removed but keeps its leading STX.
                // SendRequest's prefix checks and Deserialize's STX test both rely on that STX.
                if (this.VerifyMessageLRC(builder.ToString()))
                {
                    //send ACK
                    _serialPortStream.Write(ACK.ToString());
                    _serialPortStream.Flush();
                    lock (_responseQueue)
                    {
                        _responseQueue.Enqueue(new DeviceResponse()
                        {
                            Response = builder.ToString().Remove(builder.Length - 2)
                        });
                    }
                }
                else
                {
                    // send NAK
                    _serialPortStream.Write(NAK.ToString());
                    _serialPortStream.Flush();
                    // On a checksum failure the terminal gets a NAK and nothing is queued, so a
                    // waiting caller keeps waiting until its own timeout.
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, "LRC check failed");
                    return;
                }
            }
            else
            {
                // Text with no ETX at Length-2 is only logged; no queue item is produced.
                _logFactory?.Invoke(EcrSdkLogLevel.Debug, "Incomplete message received!");
                return;
            }
        }

        /// <summary>
        /// There are three outcomes. With no ACK/NAK in time, errorMessage is set and null is
        /// returned. A NAK raises an exception. After an ACK, a typed response object is returned,
        /// chosen by the frame's two-character message code.
        /// </summary>
        public object SendRequest(object request, out string errorMessage)
        {
            errorMessage = null;
            string EcrASCIITransaction = Serialize(request);

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Sending request: {EcrASCIITransaction}");

            var bytes = this.Encoding.GetBytes(EcrASCIITransaction);

            _serialPortStream.Write(bytes, 0, bytes.Length);
            _serialPortStream.Flush();
                
            // This consumes the first queued item whatever it is, so it relies on the
            // acknowledgement arriving before any data frame.
            DeviceResponse ackResponse = WaitForAcknowledgeResponse();
            if (ackResponse != null)
            {
                if (ackResponse.SentSuccesfully)
                {
                    // Hold frames (codes 20 and 25) are parsed and discarded, then the loop waits
                    // for the next frame. WaitForTransactionResponse throws TimeoutException
                    // rather than returning null when time runs out.
                    while (true)
                    {
                        DeviceResponse transactionResponse = WaitForTransactionResponse();
                        if (transactionResponse != null)
                        {
                            // The code is the two characters right after STX; for example
                            // "\x0210…" is a final response.
                            if (transactionResponse.Response.StartsWith($"{STX}10"))
                            {
                                var response = Deserialize<BPaymentResponse>(transactionResponse.Response);
                                return response;
                            }
                            else if (transactionResponse.Response.StartsWith($"{STX}20"))
                            {
                                var response = Deserialize<BPaymentHoldResponse>(transactionResponse.Response);
                                continue;
                            }
                            else if (transactionResponse.Response.StartsWith($"{STX}22"))
                            {
                                var response = Deserialize<BPaymentErrorResponse>(transactionResponse.Response);
                                return response;
                            }
                            else if (transactionResponse.Response.StartsWith($"{STX}24"))
                            {
                                var response = Deserialize<BPaymentCancelCurrentTransactionResponse>(transactionResponse.Response);
                                return response;
                            }
                            else if (transactionResponse.Response.StartsWith($"{STX}25"))
                            {
                                var response = Deserialize<BPaymentExtendedHoldResponse>(transactionResponse.Response);
                                continue;
                            }
                            else if (transactionResponse.Response.StartsWith($"{STX}26"))
                            {
                                var response = Deserialize<BPaymentExtendedErrorResponse>(transactionResponse.Response);
                                return response;
                            }
                            else if (transactionResponse.Response.StartsWith($"{STX}30"))
                            {
                                var response = Deserialize<BPaymentCardDataResponse>(transactionResponse.Response);
                                return response;
                            }
                            else
                            {
                                // Any code not listed ends the exchange with an exception.
                                throw new Exception("Neočekivani odgovor");
                            }
                        }
                    }
                }
                else
                {
                    throw new Exception("Greška u komunikaciji sa POS terminalom pokušajte ponovno");
                }
            }
            else
            {
                errorMessage = $"POS Terminal nije vratio odgovor. Transakcija je otkazana";
                return null;
            }
        }

        /// <summary>
        /// Polls the queue every 10 ms. Each attempt gets its own AcknowledgeTimeout deadline, and
        /// null is returned once all attempts pass without an item.
        /// </summary>
        private DeviceResponse WaitForAcknowledgeResponse()
        {
            int i = 0;
            // With i starting at 0, the pre-increment runs attempts 1 through
            // AcknowledgeRetryCount; for example 1, 2 and 3 when the count is 3.
            while (++i <= AcknowledgeRetryCount)
            {
                DateTime timeoutLimit = DateTime.Now.AddSeconds(AcknowledgeTimeout);
                bool timeout = false;
                while (true)
                {
                    lock (_responseQueue)
                    {
                        if (_responseQueue.Count > 0)
                        {
                            break;
                        }
                    }
                    if (timeoutLimit <= DateTime.Now)
                    {
                        timeout = true;
                        break;
                    }
                    System.Threading.Thread.Sleep(10);
                }
                if (!timeout)
                {
                    lock (_responseQueue)
                    {
                        return _responseQueue.Dequeue();
                    }
                }

                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Ack response timeout {AcknowledgeTimeout}s retry {i}/{AcknowledgeRetryCount}");
            }

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, "Failed to receive ACK/NAK from device. Aborting....");

            return null;
        }

        private DeviceResponse WaitForTransactionResponse()
        {
            // A single deadline with no retries; the method either dequeues an item or throws.
            DateTime timeoutLimit = DateTime.Now.AddSeconds(TransactionResponseTimeout);
            bool timeout = false;
            while (true)
            {
                if (_responseQueue.Count > 0)
                {
                    break;
                }
                if (timeoutLimit <= DateTime.Now)
                {
                    timeout = true;
                    break;
                }
                System.Threading.Thread.Sleep(10);
            }
            if (!timeout)
            {
                lock (_responseQueue)
                {
                    return _responseQueue.Dequeue();
                }
            }

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Transaction response timeout {TransactionResponseTimeout}s");
            _logFactory?.Invoke(EcrSdkLogLevel.Debug, "Failed to receive transaction response from device.");
            throw new TimeoutException("Failed to receive transaction response from device.");
        }

        /// <summary>
        /// Writes each field in attribute order, padding on the left to Attribute.Length when
        /// PadLeft is set. For example, value 123 with Length 6 and '0' padding becomes "000123",
        /// and FieldSeparatorMultiplier 2 appends two separators.
        /// </summary>
        private string Serialize(object ecrTransaction)
        {
            StringBuilder poruka = new StringBuilder();

            poruka.Append(STX);
            if (SendExtraSTXCharacter)
            {
                poruka.Append(STX);
            }

            foreach (EcrPropertyInfo ecrPropertyInfo in GetEcrPropertyInfos(ecrTransaction.GetType()))
            {
                if (ecrPropertyInfo.Attribute.Length > 0 && ecrPropertyInfo.Attribute.PadLeft)
                {
                    poruka.Append($"{ecrPropertyInfo.PropertyInfo.GetValue(ecrTransaction, null)}".PadLeft(ecrPropertyInfo.Attribute.Length, ecrPropertyInfo.Attribute.LeftPaddingCharacter));
                }
                else
                {
                    poruka.Append($"{ecrPropertyInfo.PropertyInfo.GetValue(ecrTransaction, null)}");
                }

                if (ecrPropertyInfo.Attribute.UseFieldSeparator)
                {
                    poruka.Append("".PadLeft(ecrPropertyInfo.Attribute.FieldSeparatorMultiplier, this.CustomFieldSeparator ?? FS));
                }
            }

            poruka.Append(ETX);
            // The LRC covers everything after the leading STX up to and including ETX. The
            // checksum byte is decoded to a character through Encoding so it can sit in the string
            // and be encoded back to the same byte on write.
            poruka.Append(this.Encoding.GetChars(new[] { this.CalculateMessageLRC(poruka.ToString()) })[0]);

            return poruka.ToString();
        }

        /// <summary>
        /// Walks the frame from just after its single STX, filling properties in
        /// GetEcrPropertyInfos order. A field that cannot be found is left at its default value.
        /// </summary>
        private T Deserialize<T>(string ecrTransactionString)
        {
            T ecrTransaction = (T)Activator.CreateInstance(typeof(T));
            EcrPropertyInfo[] ecrPropertyInfos = this.GetEcrPropertyInfos(typeof(T));

            if (string.IsNullOrEmpty(ecrTransactionString) || ecrTransactionString[0] != STX)
            {
                throw new InvalidDataException("String does not start with STX");
            }

            int index = 1;
            foreach (EcrPropertyInfo property in ecrPropertyInfos)
            {
                string propertyValue = null;

                if (property.Attribute.Length > 0 && !property.Attribute.UseFieldSeparator)
                {
                    // If fewer characters remain than the field length, the rest of the string is
                    // taken. For example, with STX plus 9 characters, index 1 and Length 4: 1 + 4
                    // = 5 ≤ 9, so Substring(1, 4) is used.
                    if (index + property.Attribute.Length <= ecrTransactionString.TrimStart(STX).Length)
                    {
                        propertyValue = ecrTransactionString.Substring(index, property.Attribute.Length);
                    }
                    else
                    {
                        propertyValue = ecrTransactionString.Substring(index);
                    }
                    index += propertyValue.Length;
                }
                else if (property.Attribute.UseFieldSeparator)
                {
                    string fieldSeparator = "".PadLeft(property.Attribute.FieldSeparatorMultiplier, this.CustomFieldSeparator ?? FS);
                    // A separator field's value is the text up to the next separator run, and
                    // index then moves past that run. If no run is found, the property stays unset
                    // and index does not move.
                    int fieldSeparatorIndex = ecrTransactionString.IndexOf(fieldSeparator, index);
                    if (fieldSeparatorIndex > 0)
                    {
                        propertyValue = ecrTransactionString.Substring(index, fieldSeparatorIndex - index);
                        index += propertyValue.Length + fieldSeparator.Length;
                    }
                }

                if (propertyValue != null)
                {
                    // Values are always assigned as strings, so every mapped property must accept
                    // a string or SetValue throws.
                    property.PropertyInfo.SetValue(ecrTransaction, propertyValue, null);
                }
            }

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, JsonConvert.SerializeObject(ecrTransaction));

            return ecrTransaction;
        }

        /// <summary>
        /// Produces one entry for each EcrFieldAttribute on each public property, sorted by
        /// Ordinal. Entries whose Ordinal is int.MaxValue are appended afterwards in reflection
        /// order. This order is the wire layout for both directions.
        /// </summary>
        private EcrPropertyInfo[] GetEcrPropertyInfos(Type ecrTransactionType)
        {
            List<EcrPropertyInfo> list = new List<EcrPropertyInfo>();

            var properties = ecrTransactionType.GetProperties();

            foreach (System.Reflection.PropertyInfo property in properties)
            {
                object[] attributes = property.GetCustomAttributes(true);
                foreach (var attribute in attributes)
                {
                    if (attribute is EcrFieldAttribute)
                    {
                        EcrFieldAttribute ecrFieldAttribute = (EcrFieldAttribute)attribute;
                        if (ecrFieldAttribute != null)
                        {
                            list.Add(new EcrPropertyInfo()
                            {
                                Attribute = ecrFieldAttribute,
                                PropertyInfo = property
                            });
                        }
                    }
                }
            }

            List<EcrPropertyInfo> finalList = new List<EcrPropertyInfo>();
            finalList.InsertRange(0, list.Where(x => x.Attribute.Ordinal < int.MaxValue).OrderBy(x => x.Attribute.Ordinal));
            finalList.AddRange(list.Where(x => x.Attribute.Ordinal == int.MaxValue));

            return finalList.ToArray();
        }

        /// <summary>
        /// XOR of all bytes; for example 0x31 ^ 0x30 = 0x01. Empty input gives 0.
        /// </summary>
        public byte CalculateLRC(byte[] bytes)
        {
            byte lrc = 0; // initialize to 0
            for (int index = 0; index < bytes.Length; index++)
            {
                lrc ^= bytes[index];
            }
            return lrc;
        }

        public byte CalculateMessageLRC(string EcrMessage)
        {
            // TrimStart removes all leading STX characters, so frames with one or two STX give the
            // same checksum, while ETX stays included.
            string messageTrimmed = EcrMessage.TrimStart(STX);
            return CalculateLRC(this.Encoding.GetBytes(messageTrimmed));
        }

        public bool VerifyMessageLRC(string EcrMessage)
        {
            // The last character is taken as the received LRC. The rest of the message is
            // checksummed again, and the result is compared with that character encoded back to a
            // byte.
            char lrcChar = EcrMessage[EcrMessage.Length - 1];
            byte lrsCalculated = CalculateMessageLRC(EcrMessage.Substring(0, EcrMessage.Length - 1));
            return (lrsCalculated == this.Encoding.GetBytes(new[] { lrcChar })[0]);
        }

        /// <summary>
        /// The handlers are detached before Close so no events reach this instance afterwards.
        /// ReOpen calls this method before swapping in a new stream.
        /// </summary>
        public void Dispose()
        {
            _serialPortStream.ErrorReceived -= _serialPortStream_ErrorReceived;
            _serialPortStream.DataReceived -= _serialPortStream_DataReceived;
            _serialPortStream.Close();
        }
    }
}
