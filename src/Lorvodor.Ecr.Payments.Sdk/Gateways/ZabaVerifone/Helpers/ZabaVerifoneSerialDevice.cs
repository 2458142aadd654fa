/*
 * Talks to a payment terminal over a serial port. Messages are framed with STX and ETX, end with
 * an XOR checksum (LRC), and use ACK/NAK handshakes. SendRequest reflects over the properties
 * marked with EcrFieldAttribute to serialize the request into a frame and writes it. It then polls
 * one shared queue, first for the device's ACK or NAK and then for the response frame. The queue
 * is filled by the port's DataReceived handler, which collects a complete frame, answers ACK or
 * NAK based on the checksum and enqueues the result. Open must be called before SendRequest so
 * that the handler is attached, and Dispose detaches it and releases the port.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.ZabaVerifone.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models.Devices;
using Newtonsoft.Json;
using RJCP.IO.Ports;

#endregion

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.ZabaVerifone.Helpers
{
    public class ZabaVerifoneSerialDevice : IDisposable
    {
        /// <summary>
        /// When true, Serialize starts the frame with two STX characters; the LRC does not change
        /// because CalculateMessageLRC trims every leading STX.
        /// </summary>
        public bool SendExtraSTXCharacter;
        /// <summary>
        /// Replaces FS as the field separator in both Serialize and Deserialize, so one setting
        /// governs both directions.
        /// </summary>
        public char? CustomFieldSeparator;
        public char? CustomRecordSeparator;
        public const char STX = (char) 0x02;
        public const char ETX = (char) 0x03;
        public const char ACK = (char) 0x06;
        public const char NAK = (char) 0x15;
        public const char FS = (char) 0x1C;
        public const char RS = (char) 0x1E;

        /// <summary>
        /// Turns frames into bytes and feeds the LRC. The constructors set ISO-8859-1, which maps
        /// each char to one byte with the same code, so VerifyMessageLRC can compare the checksum
        /// byte with the last char. Open copies it onto the stream only once.
        /// </summary>
        public Encoding Encoding { get; set; }

        /// <summary>
        /// Number of consecutive waits for ACK/NAK in WaitForAcknowledgeResponse; the request is
        /// not written again between them.
        /// </summary>
        public int AcknowledgeRetryCount = 3;

        /// <summary>
        /// Seconds WaitForTransactionResponse waits for the response frame before throwing
        /// TimeoutException.
        /// </summary>
        public int TransactionResponseTimeout = 130;

        private readonly bool _isDebugMode;
        /// <summary>
        /// Seconds per acknowledge wait: 10 in debug mode, 1 otherwise. With the default retry
        /// count, a non-debug device has about 3 seconds to answer.
        /// </summary>
        private readonly int _acknowledgeTimeout;

        private SerialPortStream _serialPortStream;

        /// <summary>
        /// Filled by the DataReceived handler and drained by the wait methods, which is why access
        /// goes through lock. ACK/NAK markers and response frames share it in arrival order.
        /// </summary>
        private readonly Queue<DeviceResponse> _responseQueue = new Queue<DeviceResponse>();

        private readonly EcrSdkLogFactory _logger;

        public ZabaVerifoneSerialDevice(int comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits,
            bool disableLRCVerification, EcrSdkLogFactory logger, bool isDebugMode = true)
        {
            // The \\.\ prefix is the Windows device path form of the port name, which also works
            // for port numbers above 9.
            _serialPortStream =
                new SerialPortStream(string.Format(@"\\.\COM{0}", comPort), baudRate, dataBits, parity, stopBits);
            _isDebugMode = isDebugMode;
            _acknowledgeTimeout = _isDebugMode ? 10 : 1;
            // The LRC switch is stored in a static field, so the value from the most recently
            // constructed instance applies to every instance until ClearCache.
            _disableLRCVerification = disableLRCVerification;
            Encoding = Encoding.GetEncoding("iso-8859-1");
            _logger = logger;
        }

        public ZabaVerifoneSerialDevice(int comPort, bool disableLRCVerification, EcrSdkLogFactory logger, bool isDebugMode = true)
        {
            // Defaults to 9600 baud, 8 data bits, no parity and one stop bit.
            _serialPortStream = new SerialPortStream(string.Format(@"\\.\COM{0}", comPort), 9600, 8, Parity.None,
                StopBits.One);
            _isDebugMode = isDebugMode;
            _acknowledgeTimeout = _isDebugMode ? 10 : 1;
            _disableLRCVerification = disableLRCVerification;
            Encoding = Encoding.GetEncoding("iso-8859-1");
            _logger = logger;
        }

        public void Open()
        {
            // The stream decodes received chars with this encoding, so a later change to Encoding
            // affects serialization and the LRC but not reads already set up here.
            _serialPortStream.Encoding = Encoding;
            _serialPortStream.Open();
            _serialPortStream.DataReceived += _serialPortStream_DataReceived;
            _serialPortStream.ErrorReceived += _serialPortStream_ErrorReceived;
        }

        /// <summary> Ako zapne ručno serial port pa hoće Open ponovno </summary>
        public void ReOpen()
        {
            // Settings are captured first because Dispose sets _serialPortStream to null.
            var portName = _serialPortStream.PortName;
            var baudRate = _serialPortStream.BaudRate;
            var dataBits = _serialPortStream.DataBits;
            var parity = _serialPortStream.Parity;
            var stopBits = _serialPortStream.StopBits;

            try
            {
                // Failures while releasing the old stream are swallowed so that the new stream is
                // still created.
                Dispose();
            }
            catch
            {
                // ignored
            }

            // Open reapplies the current Encoding and attaches both handlers to the new stream.
            _serialPortStream = new SerialPortStream(portName, baudRate, dataBits, parity, stopBits);
            Open();
        }

        private void _serialPortStream_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Collects received chars until nothing is pending and StxEtxFrame.IsComplete accepts the
        /// text, then classifies it. A leading ACK or NAK becomes a DeviceResponse flag, and a
        /// frame ending in ETX plus checksum is verified, answered and queued. Example: ACK, STX,
        /// "00", ETX, LRC arriving together enqueue SentSuccesfully=true and then the frame, in the
        /// order SendRequest dequeues them.
        /// </summary>
        private void _serialPortStream_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, $"ZabaVerifoneSerialDevice.SendRequest");

            var stringBuilder = new StringBuilder();
            var buffer = new char[4096];

            var bytesRead = _serialPortStream.Read(buffer, 0, buffer.Length);
            stringBuilder.Append(buffer, 0, bytesRead);

            // Keeps reading while bytes are pending, or while text has been collected that
            // IsComplete does not accept yet.
            while (_serialPortStream.BytesToRead > 0 ||
                   stringBuilder.Length > 0 && !StxEtxFrame.IsComplete(stringBuilder.ToString()))
            {
                bytesRead = _serialPortStream.Read(buffer, 0, buffer.Length);
                stringBuilder.Append(buffer, 0, bytesRead);
            }

            _logger?.Invoke(EcrSdkLogLevel.Information, $"Received response: {stringBuilder}");

            lock (_responseQueue)
            {
                // ACK is stripped so that a frame received in the same read is still processed
                // below; an ACK alone ends here.
                if (stringBuilder.ToString()[0] == ACK)
                {
                    _responseQueue.Enqueue(new DeviceResponse {SentSuccesfully = true});
                    stringBuilder.Remove(0, 1);
                    if (stringBuilder.Length == 0)
                        return;
                }

                // NAK ends processing, and anything after it in the buffer is dropped.
                if (stringBuilder.ToString()[0] == NAK)
                {
                    _responseQueue.Enqueue(new DeviceResponse {SentSuccesfully = false});
                    return;
                }
            }

            // A frame ends with ETX followed by the one-char LRC, so ETX must be second to last.
            if (stringBuilder.Length > 2 && stringBuilder.ToString()[stringBuilder.Length - 2] == ETX)
            {
                if (VerifyMessageLRC(stringBuilder.ToString()))
                {
                    // The device gets ACK only after the LRC checks out; on a mismatch it gets NAK
                    // and nothing is queued, so SendRequest keeps waiting.
                    _serialPortStream.Write(ACK.ToString());
                    _serialPortStream.Flush();
                    lock (_responseQueue)
                    {
                        // Only ETX and the LRC are cut off; the leading STX stays because
                        // Deserialize requires it. Croatian letters are remapped before queuing.
                        _responseQueue.Enqueue(new DeviceResponse
                        {
                            Response = ReplaceCroatianCharacterSet(stringBuilder.ToString().Remove(stringBuilder.Length - 2))
                        });
                    }
                }
                else
                {
                    _serialPortStream.Write(NAK.ToString());
                    _serialPortStream.Flush();
                    _logger?.Invoke(EcrSdkLogLevel.Error, $"LRC check failed");
                    return;
                }
            }
            else
            {
                _logger?.Invoke(EcrSdkLogLevel.Error, $"Incomplete message received!");
                return;
            }
        }

        /// <summary>
        /// Sends one request and blocks until the exchange finishes. It returns null with
        /// errorMessage set when no ACK/NAK arrives within the retries, and throws when the device
        /// answers NAK or the response cannot be parsed. TimeoutException from
        /// WaitForTransactionResponse propagates; otherwise it returns a ZabaVerifoneResponse.
        /// </summary>
        public object SendRequest(object request, out string errorMessage)
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, $"ZabaVerifoneSerialDevice.SendRequest");

            errorMessage = null;

            var requestString = Serialize(request);

            var rawRequest = Encoding.GetBytes(requestString);
            _logger?.Invoke(EcrSdkLogLevel.Information, $"Sending request: {requestString}");
            _serialPortStream.Write(rawRequest, 0, rawRequest.Length);
            _serialPortStream.Flush();

            var acknowledgeResponse = WaitForAcknowledgeResponse();
            if (acknowledgeResponse != null)
            {
                if (acknowledgeResponse.SentSuccesfully)
                {
                    DeviceResponse transactionResponse;
                    // WaitForTransactionResponse returns a queued item or throws, and the handler
                    // never enqueues null, so this loop ends on the first item. A further ACK/NAK
                    // marker dequeued here has a null Response, which Deserialize rejects.
                    do
                    {
                        transactionResponse = WaitForTransactionResponse();
                    } while (transactionResponse == null);

                    try
                    {
                        return Deserialize<ZabaVerifoneResponse>(transactionResponse.Response);
                    }
                    catch (Exception ex)
                    {
                        _logger?.Invoke(EcrSdkLogLevel.Error, $"Unable to deserialize response: {transactionResponse.Response}");
                        _logger?.Invoke(EcrSdkLogLevel.Error, $"Exception: {ex.ToString()}",exception: ex);
                        // The parse exception is only logged, not chained, so callers see just
                        // this message.
                        throw new Exception("Neočekivani odgovor");
                    }
                }

                // Reached when the device answered NAK.
                throw new Exception("Greška u komunikaciji sa POS terminalom pokušajte ponovno");
            }

            // No ACK or NAK within all retries; this is reported through errorMessage instead of
            // an exception.
            errorMessage = "POS Terminal nije vratio odgovor. Transakcija je otkazana";
            return null;
        }

        /// <summary> Konstantno očekivanje odgovora od ACK ili NAK </summary>
        private DeviceResponse WaitForAcknowledgeResponse()
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, $"ZabaVerifoneSerialDevice.WaitForAcknowledgeResponse");

            var retryCount = 0;
            // Each pass waits up to _acknowledgeTimeout seconds, polling every 10 ms; whatever is
            // queued first is dequeued and returned.
            while (++retryCount <= AcknowledgeRetryCount)
            {
                var timeout = DateTime.Now.AddSeconds(_acknowledgeTimeout);
                var hasTimeouted = false;
                while (true)
                {
                    lock (_responseQueue)
                    {
                        if (_responseQueue.Count > 0)
                        {
                            break;
                        }
                    }

                    if (timeout <= DateTime.Now)
                    {
                        hasTimeouted = true;
                        break;
                    }

                    Thread.Sleep(10);
                }

                if (!hasTimeouted)
                {
                    lock (_responseQueue)
                    {
                        return _responseQueue.Dequeue();
                    }
                }
                _logger?.Invoke(EcrSdkLogLevel.Error, $"Ack response timeout {timeout}s retry {retryCount}/{AcknowledgeRetryCount}");
            }

            _logger?.Invoke(EcrSdkLogLevel.Error, $"Failed to receive ACK/NAK from device. Aborting....");
            return null;
        }

        /// <summary> Čekanje odgovora nakon što smo poslali zahtjev, naš proces ostaje blokiran </summary>
        private DeviceResponse WaitForTransactionResponse()
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, $"ZabaVerifoneSerialDevice.WaitForTransactionResponse");
            // Polls every 10 ms until anything is queued or TransactionResponseTimeout seconds
            // pass; the default 130 is a little over two minutes.
            var timeout = DateTime.Now.AddSeconds(TransactionResponseTimeout);
            var hasTimeouted = false;
            while (true)
            {
                if (_responseQueue.Count > 0)
                {
                    break;
                }

                if (timeout <= DateTime.Now)
                {
                    hasTimeouted = true;
                    break;
                }

                Thread.Sleep(10);
            }

            DeviceResponse response;
            if (!hasTimeouted)
            {
                lock (_responseQueue)
                {
                    response = _responseQueue.Dequeue();
                }
            }
            else
            {
                _logger?.Invoke(EcrSdkLogLevel.Information, $"Transaction response timeout {TransactionResponseTimeout}s");
                _logger?.Invoke(EcrSdkLogLevel.Information, $"Failed to receive transaction response from device.");
                // Throws rather than returning null, so the loop in SendRequest never sees null
                // from a timeout.
                throw new TimeoutException("Failed to receive transaction response from device.");
            }
            return response;
        }

        #region Serialize & Deserialize EcrTransactions

        /// <summary>
        /// Builds STX, each marked property in ordinal order, then ETX and the LRC. Fields with
        /// Length &gt; 0 and PadLeft are left-padded to Length with LeftPaddingCharacter. A field
        /// with UseFieldSeparator is followed by FieldSeparatorMultiplier separators.
        /// </summary>
        private string Serialize(object ecrTransaction)
        {
            var resultStringBuilder = new StringBuilder();

            // Append STX 
            resultStringBuilder.Append(STX);
            if (SendExtraSTXCharacter)
            {
                resultStringBuilder.Append(STX);
            }

            // Append properties
            foreach (var p in GetEcrPropertyInfos(ecrTransaction.GetType()))
            {
                if (p.Attribute.Length > 0 && p.Attribute.PadLeft)
                {
                    // Example: value 5 with Length 3 and padding '0' gives "005"; value 1234 stays
                    // "1234", since PadLeft never shortens.
                    resultStringBuilder.Append(string.Format("{0}", p.PropertyInfo.GetValue(ecrTransaction, null))
                        .PadLeft(p.Attribute.Length, p.Attribute.LeftPaddingCharacter));
                }
                else
                {
                    resultStringBuilder.Append(string.Format("{0}", p.PropertyInfo.GetValue(ecrTransaction, null)));
                }

                if (p.Attribute.UseFieldSeparator)
                {
                    // A multiplier of 2 appends two separators; 0 appends none.
                    resultStringBuilder.Append(string.Empty.PadLeft(p.Attribute.FieldSeparatorMultiplier,
                        CustomFieldSeparator ?? FS));
                }
            }

            resultStringBuilder.Append(ETX);
            // The LRC covers everything after the leading STX, including ETX. Example: payload "1"
            // then ETX gives 0x31 XOR 0x03 = 0x32.
            resultStringBuilder.Append((char) CalculateMessageLRC(resultStringBuilder.ToString()));

            return resultStringBuilder.ToString();
        }

        /// <summary>
        /// Parses a frame (STX plus fields, without ETX/LRC) into a new T, using the same property
        /// order as Serialize. Fixed-length fields take Length chars, and separator fields take the
        /// text up to their separator run. A field with neither is left unset, as is a separator
        /// field whose separator is missing, and the reading position then does not move.
        /// </summary>
        private T Deserialize<T>(string ecrTransactionString)
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, $"ZabaVerifoneSerialDevice.Deserialize");

            var result = Activator.CreateInstance<T>();
            var ecrProperties = GetEcrPropertyInfos(typeof(T));

            if (string.IsNullOrEmpty(ecrTransactionString) || ecrTransactionString[0] != STX)
            {
                throw new System.IO.InvalidDataException("String does not start with STX");
            }

            // Skip STX char
            var readingPosition = 1;

            // Map fields by attribute
            foreach (var p in ecrProperties)
            {
                string tmp = null;
                if (p.Attribute.Length > 0 && !p.Attribute.UseFieldSeparator)
                {
                    // Compares against the length without the leading STX, so a field that would
                    // run past the end takes the rest instead. Example: for "\x02ABCDE" at
                    // position 1, Length 4 takes "ABCD"; with Length 5 the check 6 <= 5 fails and
                    // Substring(1) gives "ABCDE".
                    if (readingPosition + p.Attribute.Length <=
                        ecrTransactionString.TrimStart(STX).Length)
                    {
                        tmp = ecrTransactionString.Substring(readingPosition, p.Attribute.Length);
                    }
                    else
                    {
                        tmp = ecrTransactionString.Substring(readingPosition);
                    }

                    readingPosition += tmp.Length;
                }
                else if (p.Attribute.UseFieldSeparator)
                {
                    // Calculate FS sequence length (FS, FS FS, ... ) defined with FieldSeparatorMultiplier
                    var fieldSeparator = string.Empty.PadLeft(p.Attribute.FieldSeparatorMultiplier,
                        CustomFieldSeparator ?? FS);

                    var endOfPropertyIndex = ecrTransactionString.IndexOf(fieldSeparator, readingPosition);
                    if (endOfPropertyIndex > 0)
                    {
                        tmp = ecrTransactionString.Substring(readingPosition, endOfPropertyIndex - readingPosition);
                        // Also skips the separator run, so the next field starts right after it.
                        readingPosition += tmp.Length + fieldSeparator.Length;
                    }
                }

                if (tmp != null)
                {
                    // SetValue passes a string, so every mapped property must accept a string.
                    p.PropertyInfo.SetValue(result, tmp, null);
                }
            }

            _logger?.Invoke(EcrSdkLogLevel.Debug, $"{JsonConvert.SerializeObject(result)}");
            return result;
        }

        /// <summary>
        /// Returns one entry per EcrFieldAttribute on each public property, sorted by Ordinal
        /// ascending. Entries whose Ordinal is Int32.MaxValue come last, in the order reflection
        /// lists them.
        /// </summary>
        private EcrPropertyInfo[] GetEcrPropertyInfos(Type ecrTransactionType)
        {
            var publicProperties = new List<EcrPropertyInfo>();

            foreach (var pi in ecrTransactionType.GetProperties())
            {
                var attributes = pi.GetCustomAttributes(true);
                foreach (var o in attributes)
                {
                    if (o is EcrFieldAttribute)
                    {
                        var ecrMessageField = o as EcrFieldAttribute;
                        if (ecrMessageField != null)
                        {
                            publicProperties.Add(new EcrPropertyInfo
                            {
                                Attribute = ecrMessageField,
                                PropertyInfo = pi
                            });
                        }
                    }
                }
            }

            var orderedProperties = new List<EcrPropertyInfo>();
            orderedProperties.InsertRange(0, publicProperties.Where(x => x.Attribute.Ordinal < Int32.MaxValue)
                .OrderBy(x => x.Attribute.Ordinal));
            orderedProperties.AddRange(publicProperties.Where(x => x.Attribute.Ordinal == Int32.MaxValue));
            return orderedProperties.ToArray();
        }

        #endregion

        #region ECR LRC

        /// <summary>
        /// XOR of all bytes; an empty array gives 0.
        /// </summary>
        public byte CalculateLRC(byte[] bytes)
        {
            byte lrc = 0;
            for (var i = 0; i < bytes.Length; i++)
            {
                lrc ^= bytes[i];
            }

            return lrc;
        }

        /// <summary>
        /// Strips every leading STX before encoding, so one or two STX produce the same LRC.
        /// </summary>
        public byte CalculateMessageLRC(string EcrMessage)
        {
            var trimStartMessage = EcrMessage.TrimStart(STX);
            var checkedBytes = Encoding.GetBytes(trimStartMessage);
            return CalculateLRC(checkedBytes);
        }

        /// <summary>
        /// Null means never set; GetDisableLRCVerification treats that as false.
        /// </summary>
        private static bool? _disableLRCVerification;

        /// <summary>
        /// Expects a whole frame whose last char is the LRC and checks it against everything before
        /// it. Returns true without checking when verification is disabled.
        /// </summary>
        public bool VerifyMessageLRC(string EcrMessage)
        {
            if (GetDisableLRCVerification())
            {
                return true;
            }

            var lastChar = EcrMessage[EcrMessage.Length - 1];
            var actualLRC = CalculateMessageLRC(EcrMessage.Substring(0, EcrMessage.Length - 1));
            // The byte and the char compare by numeric value, which relies on the encoding mapping
            // each char to its own code.
            return actualLRC == lastChar;
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Detaches both handlers, then closes and disposes the stream, logging errors instead of
        /// throwing. Clearing the field makes a second call do nothing, and ReOpen is the only
        /// member that creates a new stream afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_serialPortStream != null)
            {
                _logger?.Invoke(EcrSdkLogLevel.Information, $"ZabaVerifoneSerialDevice.Disconnect()");
                _serialPortStream.ErrorReceived -= _serialPortStream_ErrorReceived;
                _serialPortStream.DataReceived -= _serialPortStream_DataReceived;
                try
                {
                    if (_serialPortStream.IsOpen)
                    {
                        _serialPortStream.Close();
                        _logger?.Invoke(EcrSdkLogLevel.Information, $"Serial port closed successfully.");
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Invoke(EcrSdkLogLevel.Error, $"Error closing serial port: {ex}");
                }

                try
                {
                    _serialPortStream.Dispose();
                    _logger?.Invoke(EcrSdkLogLevel.Information, $"Serial port disposed successfully.");
                }
                catch (Exception ex)
                {
                    _logger?.Invoke(EcrSdkLogLevel.Error, $"Error disposing serial port: {ex}");
                }
                finally
                {
                    _serialPortStream = null;
                }
            }
        }

        #endregion

        public static bool GetDisableLRCVerification()
        {
            return _disableLRCVerification ?? false;
        }

        /// <summary>
        /// Replaces each character whose numeric code matches a case below with the Croatian letter
        /// given for it; all other characters pass through unchanged. Every received frame goes
        /// through this before it is queued.
        /// </summary>
        public static string ReplaceCroatianCharacterSet(string str)
        {
            var chars = str.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                var c = Convert.ToInt32(chars[i]);

                switch (c)
                {
                    case 203:
                        chars[i] = 'Č';
                        break;
                    case 191:
                        chars[i] = 'č';
                        break;
                    case 176:
                        chars[i] = 'Ć';
                        break;
                    case 168:
                        chars[i] = 'ć';
                        break;
                    case 212:
                        chars[i] = 'Đ';
                        break;
                    case 211:
                        chars[i] = 'đ';
                        break;
                    case 224:
                        chars[i] = 'Š';
                        break;
                    case 225:
                        chars[i] = 'š';
                        break;
                    case 198:
                        chars[i] = 'Ž';
                        break;
                    case 199:
                        chars[i] = 'ž';
                        break;
                }
            }

            return new string(chars);
        }

        /// <summary>
        /// Resets the static LRC switch, so verification is on again until the next instance is
        /// constructed.
        /// </summary>
        public static void ClearCache()
        {
            _disableLRCVerification = null;
        }
    }
}
