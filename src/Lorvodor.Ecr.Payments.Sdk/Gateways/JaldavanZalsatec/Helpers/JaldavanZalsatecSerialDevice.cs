/*
 * Drives a serial-connected payment terminal. Requests are framed as STX, fields, ETX and an XOR
 * LRC character, then written to the port. A DataReceived handler turns the ACK/NAK bytes and
 * verified frames it receives into entries on a shared queue. SendRequest blocks while it polls
 * that queue, first for the ACK/NAK (with retries) and then for response frames, until a result or
 * error frame arrives. Field layout comes from EcrField attributes read by reflection and ordered
 * by Ordinal. Open must run before SendRequest so the handler is attached.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Helpers
{
    using Messaging;
    using Lorvodor.Ecr.Payments.Sdk.Models.Devices;
    using Lorvodor.Ecr.Payments.Sdk.Attributes;
    using Lorvodor.Ecr.Payments.Sdk.Enums;
    using Lorvodor.Ecr.Payments.Sdk.Helpers;
    using Newtonsoft.Json;
    using RJCP.IO.Ports;
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Owns one SerialPortStream at a time: Dispose detaches the handlers, closes the stream and
    /// nulls it, and ReOpen builds a fresh stream with the same line settings.
    /// </summary>
    public class JaldavanZalsatecSerialDevice : IDisposable
    {
        /// <summary>
        /// ReOpen reads its port settings from this field, so ReOpen has to be called while it is
        /// still set, that is, before Dispose has nulled it.
        /// </summary>
        private SerialPortStream _serialPortStream;

        /// <summary>
        /// Used for the port's text encoding, which is applied only in Open, and for every
        /// char/byte conversion in Serialize and the LRC methods. Changing it after Open affects
        /// the LRC bytes but not the port until the next Open.
        /// </summary>
        public Encoding Encoding { get; set; }

        public const char STX = (Char)0x02; // start of text
        public const char ETX = (Char)0x03; // end of text
        public const char ACK = (Char)0x06;
        public const char NAK = (Char)0x15;
        /// <summary>
        /// Default field separator, used by both Serialize and Deserialize whenever
        /// CustomFieldSeparator is null.
        /// </summary>
        public const char FS = (Char)0x1C;
        public const char RS = (Char)0x1E;

        /// <summary>
        /// When true, Serialize writes two STX characters; the LRC still ignores both because
        /// CalculateMessageLRC trims every leading STX.
        /// </summary>
        public bool SendExtraSTXCharacter;
        /// <summary>
        /// Overrides FS in both Serialize and Deserialize, so outgoing and incoming frames must use
        /// the same separator.
        /// </summary>
        public Char? CustomFieldSeparator;
        public Char? CustomRecordSeparator;

        /// <summary>
        /// Number of AcknowledgeTimeout-long waits for ACK/NAK; with the debug default of 10 s,
        /// SendRequest gives up after about 3 × 10 = 30 s.
        /// </summary>
        public int AcknowledgeRetryCount = 3;
        /// <summary>
        /// In seconds; both constructors set it to 10 in debug mode and 1 otherwise.
        /// </summary>
        public int AcknowledgeTimeout;

        /// <summary>
        /// In seconds, and applied separately to each awaited response frame, so each status frame
        /// restarts the wait.
        /// </summary>
        public int TransactionResponseTimeout = 130;

        private const string JaldavanDisableLRCVerification = "Jaldavan.DisableLRCVerification";

        private bool _isDebugMode;
        private EcrSdkLogFactory _logger;

        /// <summary>
        /// Shared between the DataReceived handler and the thread calling SendRequest. It holds
        /// ACK/NAK markers and verified frames in arrival order.
        /// </summary>
        private Queue<DeviceResponse> _responseQueue = new Queue<DeviceResponse>();

        /// <summary>
        /// Static, so the value from the most recently constructed instance applies to every
        /// instance; null reads as false, meaning verification is on.
        /// </summary>
        private static bool? _disableLRCVerification;


        /// <summary>
        /// Only configures the port and does not open it. The name uses the Win32 device path form,
        /// e.g. ComPort 3 gives \\.\COM3.
        /// </summary>
        public JaldavanZalsatecSerialDevice(int ComPort, int BaudRate, Parity Parity, int DataBits, StopBits StopBits, bool disableLRCVerification, EcrSdkLogFactory logger, bool isDebugMode = true)
        {
            _serialPortStream = new SerialPortStream($@"\\.\COM{ComPort}", BaudRate, DataBits, Parity, StopBits);
            Encoding = Encoding.GetEncoding("iso-8859-2");
            _isDebugMode = isDebugMode;
            _disableLRCVerification = disableLRCVerification;
            AcknowledgeTimeout = _isDebugMode ? 10 : 1;
            _logger = logger;
        }

        /// <summary>
        /// Same as the other constructor but fixed at 9600 baud, 8 data bits, no parity and one
        /// stop bit.
        /// </summary>
        public JaldavanZalsatecSerialDevice(int ComPort, bool disableLRCVerification, EcrSdkLogFactory logger, bool isDebugMode = true)
        {
            _serialPortStream = new SerialPortStream($@"\\.\COM{ComPort}", 9600, 8, Parity.None, StopBits.One);
            Encoding = Encoding.GetEncoding("iso-8859-2");
            _isDebugMode = isDebugMode;
            _disableLRCVerification = disableLRCVerification;
            AcknowledgeTimeout = _isDebugMode ? 10 : 1;
            _logger = logger;
        }

        public void Open()
        {
            // The encoding is set before opening so that character reads and writes on the port
            // use it from the first byte.
            _serialPortStream.Encoding = Encoding;
            _serialPortStream.Open();
            _serialPortStream.DataReceived += _serialPortStream_DataReceived;
            _serialPortStream.ErrorReceived += _serialPortStream_ErrorReceived;
        }

        /// <summary>
        /// Captures the line settings before Dispose nulls the field. Any exception from Dispose is
        /// swallowed, and Open then re-applies Encoding and resubscribes both handlers on the new
        /// stream.
        /// </summary>
        public void ReOpen()
        {
            var portName = _serialPortStream.PortName;
            var baudRate = _serialPortStream.BaudRate;
            var dataBits = _serialPortStream.DataBits;
            var parity = _serialPortStream.Parity;
            var stopBits = _serialPortStream.StopBits;
            try { Dispose(); } catch { }
            _serialPortStream = new SerialPortStream(portName, baudRate, dataBits, parity, stopBits);
            Open();
        }

        /// <summary>
        /// Serial errors are not acted on; the handler exists so Open and Dispose subscribe and
        /// unsubscribe symmetrically.
        /// </summary>
        private void _serialPortStream_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Reads characters until the port buffer is empty and StxEtxFrame.IsComplete accepts the
        /// text. A single leading ACK or NAK becomes a queue entry. Any remaining text that ends in
        /// ETX plus one LRC character is verified, answered with ACK or NAK, and queued with its
        /// last two characters removed.
        /// </summary>
        private void _serialPortStream_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, $"JaldavanZalsatecSerialDevice.SendRequest", default, default);

            StringBuilder sb = new StringBuilder();
            char[] buffer = new char[4096]; // 4KB buffer
            int bytesRead = _serialPortStream.Read(buffer, 0, buffer.Length);
            sb.Append(buffer, 0, bytesRead);

            // Continue reading while data is available
            while (_serialPortStream.BytesToRead > 0 || sb.Length > 0 && !StxEtxFrame.IsComplete(sb.ToString()))
            {
                bytesRead = _serialPortStream.Read(buffer, 0, buffer.Length);
                sb.Append(buffer, 0, bytesRead);
            }

            _logger?.Invoke(EcrSdkLogLevel.Information, $"Received response: {sb}", default, default);
            lock (_responseQueue)
            {
                // ACK or NAK may arrive alone or glued in front of a frame; only that one leading
                // character is consumed, and an ACK/NAK-only read ends the handler here.
                if (sb.ToString()[0] == ACK)
                {
                    _responseQueue.Enqueue(new DeviceResponse { SentSuccesfully = true });
                    sb.Remove(0, 1);
                    if (sb.Length == 0)
                        return;
                }
                else if (sb.ToString()[0] == NAK)
                {
                    _responseQueue.Enqueue(new DeviceResponse { SentSuccesfully = false });
                    sb.Remove(0, 1);
                    if (sb.Length == 0)
                        return;
                }
            }

            // A complete frame ends with ETX then the LRC character, so ETX is second to last: for
            // STX 1 0 ETX L (length 5), index 3 is ETX.
            if (sb.Length > 2 && sb.ToString()[sb.Length - 2] == ETX)
            {
                // Checks the last character against the LRC of everything before it, with leading
                // STX removed.
                if (VerifyMessageLRC(sb.ToString()))
                {
                    // Send ACK
                    _serialPortStream.Write(ACK.ToString());
                    _serialPortStream.Flush();

                    lock (_responseQueue)
                    {
                        // The leading STX is kept, and SendRequest relies on that when matching
                        // the STX"10", STX"20" and STX"22" prefixes.
                        _responseQueue.Enqueue(new DeviceResponse { Response = sb.ToString().Remove(sb.Length - 2) }); // response without ETX and LRC characters
                    }
                    return;
                }
                else
                {
                    // Send NAK
                    _serialPortStream.Write(NAK.ToString());
                    _serialPortStream.Flush();
                    _logger?.Invoke(EcrSdkLogLevel.Information, $"LRC check failed", default, default);
                    return;
                }
            }
            else
            { 
                // Text with no trailing ETX+LRC is discarded without any reply, so the caller can
                // only time out unless a later read delivers a full frame.
                _logger?.Invoke(EcrSdkLogLevel.Information, $"Incomplete message received!", default, default);
                return;
            }
        }

        /// <summary>
        /// Returns a deserialized result frame (prefix 10) or error frame (prefix 22). It returns
        /// null with errorMessage set when no ACK/NAK arrives. It throws on NAK, on any other
        /// prefix, or via TimeoutException when a response frame does not arrive in time.
        /// </summary>
        public object SendRequest(object request, out string errorMessage)
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, $"JaldavanZalsatecSerialDevice.SendRequest", default, default);
            errorMessage = null;
            var serializedString = Serialize(request);
            var serializedBytes = Encoding.GetBytes(serializedString);
            _logger?.Invoke(EcrSdkLogLevel.Information, $"Sending request: {serializedString}", default, default);
            _serialPortStream.Write(serializedBytes, 0, serializedBytes.Length);
            _serialPortStream.Flush();
            // The first queue entry is taken as the acknowledgement for the request just written.
            var ackResponse = WaitForAcknowledgeResponse();
            if (ackResponse != null)
            {
                if (ackResponse.SentSuccesfully)
                {
                    // Leaves only by return or exception; status frames (prefix 20) are parsed and
                    // dropped, and the loop waits again with a fresh timeout.
                    while (true)
                    {
                        var transactionResponse = WaitForTransactionResponse();
                        if (transactionResponse != null)
                        {
                            // Response still starts with STX, so the prefix test includes it.
                            if (transactionResponse.Response.StartsWith($"{STX}10"))
                            {
                                // Result message
                                return Deserialize<JaldavanZalsatecResponseB>(transactionResponse.Response);
                            }
                            else if (transactionResponse.Response.StartsWith($"{STX}20"))
                            {
                                // Status message
                                var statusMessage = Deserialize<JaldavanZalsatecHoldResponseB>(transactionResponse.Response);
                            }
                            else
                            {
                                // Error message
                                if (transactionResponse.Response.StartsWith($"{STX}22"))
                                {
                                    return Deserialize<JaldavanZalsatecErrorResponseB>(transactionResponse.Response);
                                }
                                else
                                {
                                    throw new Exception("Neočekivani odgovor");
                                }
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
                errorMessage = "POS Terminal nije vratio odgovor. Transakcija je otkazana";
                return null;
            }
        }

        /// <summary>
        /// Polls the queue every 10 ms under the lock and returns the first entry whatever it
        /// holds. The request is not resent between attempts; after AcknowledgeRetryCount empty
        /// windows it returns null.
        /// </summary>
        private DeviceResponse WaitForAcknowledgeResponse()
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, "JaldavanZalsatecSerialDevice.WaitForAcknowledgeResponse", default, default);
            var i = 0;
            // Pre-increment runs i from 1 to AcknowledgeRetryCount; a count of zero or less
            // returns null without waiting.
            while (++i <= AcknowledgeRetryCount)
            {
                var endTime = DateTime.Now.AddSeconds(AcknowledgeTimeout);
                var timeout = false;
                while (true)
                {
                    lock (_responseQueue)
                    {
                        if (_responseQueue.Count > 0)
                        {
                            break;
                        }
                        else if (endTime <= DateTime.Now)
                        {
                            timeout = true;
                            break;
                        }
                    }
                    Thread.Sleep(10);
                }

                if (!timeout)
                {
                    lock (_responseQueue)
                    {
                        return _responseQueue.Dequeue();
                    }
                }
                else
                {
                    _logger?.Invoke(EcrSdkLogLevel.Error, $"Ack response timeout {AcknowledgeTimeout}s retry {i}/{AcknowledgeRetryCount}", default, default);
                }
            }
            _logger?.Invoke(EcrSdkLogLevel.Error, $"Failed to receive ACK/NAK from device. Aborting....", default, default);
            return null;
        }

        /// <summary>
        /// A single window of TransactionResponseTimeout seconds, polled every 10 ms. Unlike the
        /// acknowledge wait, expiry throws TimeoutException instead of returning null.
        /// </summary>
        private DeviceResponse WaitForTransactionResponse()
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, "JaldavanZalsatecSerialDevice.WaitForTransactionResponse", default, default);
            var endTime = DateTime.Now.AddSeconds(TransactionResponseTimeout);
            var timeout = false;
            while (true)
            {
                if (_responseQueue.Count > 0)
                {
                    break;
                }
                else if (endTime <= DateTime.Now)
                {
                    timeout = true;
                    break;
                }
                Thread.Sleep(10);
            }

            DeviceResponse response;
            if (!timeout)
            {
                lock (_responseQueue)
                {
                    response = _responseQueue.Dequeue();
                }
            }
            else
            {
                _logger?.Invoke(EcrSdkLogLevel.Error, $"Transaction response timeout {TransactionResponseTimeout}s", default, default);
                _logger?.Invoke(EcrSdkLogLevel.Error, $"Failed to receive transaction response from device.", default, default);
                throw new TimeoutException("Failed to receive transaction response from device.");
            }
            return response;
        }

        /// <summary>
        /// Builds STX (twice if requested), then each field in Ordinal order, then ETX and the LRC
        /// character. Left padding only lengthens a value and never truncates it: SequentialNumber
        /// "7" with Length 4 and '0' becomes "0007", while "12345" stays five characters.
        /// </summary>
        private string Serialize(object ecrTransaction)
        {
            var sb = new StringBuilder();

            sb.Append(STX);
            if (SendExtraSTXCharacter)
                sb.Append(STX);

            foreach (var p in GetEcrPropertyInfos(ecrTransaction.GetType()))
            {
                if (p.Attribute.Length > 0 && p.Attribute.PadLeft)
                    sb.Append($"{p.PropertyInfo.GetValue(ecrTransaction, null)}".PadLeft(p.Attribute.Length, p.Attribute.LeftPaddingCharacter));
                else
                    sb.Append($"{p.PropertyInfo.GetValue(ecrTransaction, null)}");

                // Appends FieldSeparatorMultiplier copies of the separator; a multiplier of 2 with
                // FS writes two FS characters.
                if (p.Attribute.UseFieldSeparator)
                    sb.Append("".PadLeft(p.Attribute.FieldSeparatorMultiplier, CustomFieldSeparator ?? FS));
            }

            sb.Append(ETX);
            // The LRC covers everything after the leading STX, including ETX. The byte is turned
            // back into a character through Encoding so that writing the frame with the same
            // Encoding reproduces it.
            sb.Append(Encoding.GetChars(new[] { CalculateMessageLRC(sb.ToString()) })[0]);
            return sb.ToString();
        }

        /// <summary>
        /// Walks the frame from index 1, just past STX. Fixed-length fields take Length characters;
        /// separator fields take text up to the next separator run. Every value is assigned as a
        /// string, so mapped properties must be strings. Characters left after the last field are
        /// ignored.
        /// </summary>
        private T Deserialize<T>(string ecrTransactionString)
        {
            _logger?.Invoke(EcrSdkLogLevel.Information, "JaldavanZalsatecSerialDevice.Deserialize", default, default);
            var ecrTransaction = Activator.CreateInstance<T>();

            var properties = GetEcrPropertyInfos(typeof(T));

            if (string.IsNullOrEmpty(ecrTransactionString) || ecrTransactionString[0] != STX)
                throw new InvalidDataException("String does not start with STX");

            var i = 1;
            foreach (var p in properties)
            {
                string propertyValue = null;
                if (p.Attribute.Length > 0 && !p.Attribute.UseFieldSeparator)
                {
                    // Compares against the length with leading STX trimmed. For STX"10ABC" (length
                    // 6, trimmed 5): i=1 and Length 2 gives 3<=5, so "10" is taken; then i=3 and
                    // Length 3 gives 6<=5 false, so the remainder "ABC" is taken.
                    if ((i + p.Attribute.Length) <= $"{ecrTransactionString.TrimStart(STX)}".Length)
                        propertyValue = ecrTransactionString.Substring(i, p.Attribute.Length);
                    else
                        propertyValue = ecrTransactionString.Substring(i);
                    i += propertyValue.Length;
                }
                else if (p.Attribute.UseFieldSeparator)
                {
                    var fieldSeparator = "".PadLeft(p.Attribute.FieldSeparatorMultiplier, CustomFieldSeparator ?? FS);
                    var fieldSeparatorIndex = ecrTransactionString.IndexOf(fieldSeparator, i);
                    // IndexOf returns -1 when no separator follows; the field then stays unset and
                    // i does not move, so the next field starts at the same position.
                    if (fieldSeparatorIndex > 0)
                    {
                        propertyValue = ecrTransactionString.Substring(i, fieldSeparatorIndex - i);
                        i += propertyValue.Length + fieldSeparator.Length;
                    }
                }

                if (propertyValue != null)
                {
                    p.PropertyInfo.SetValue(ecrTransaction, propertyValue, null);
                }
            }

            // Logs the whole parsed object as JSON and also passes the object itself to the
            // logger.
            _logger?.Invoke(EcrSdkLogLevel.Information, JsonConvert.SerializeObject(ecrTransaction), ecrTransaction, default);
            return ecrTransaction;
        }

        /// <summary>
        /// Collects public properties carrying EcrFieldAttribute, sorted ascending by Ordinal;
        /// properties with Ordinal int.MaxValue are appended last in reflection order. Properties
        /// without the attribute are ignored, and OrderBy keeps reflection order for equal
        /// Ordinals.
        /// </summary>
        private EcrPropertyInfo[] GetEcrPropertyInfos(Type ecrTransactionType)
        {
            var properties = new List<EcrPropertyInfo>();
            foreach (var p in ecrTransactionType.GetProperties())
            {
                foreach (var attributeObj in p.GetCustomAttributes(true))
                {
                    if (attributeObj is EcrFieldAttribute)
                    {
                        var attribute = (EcrFieldAttribute)attributeObj;
                        if (attribute != null)
                        {
                            properties.Add(new EcrPropertyInfo { Attribute = attribute, PropertyInfo = p });
                        }
                    }
                }
            }
            var selectedProperties = new List<EcrPropertyInfo>();
            selectedProperties.InsertRange(0, properties.Where(x => x.Attribute.Ordinal < int.MaxValue).OrderBy(x => x.Attribute.Ordinal));
            selectedProperties.AddRange(properties.Where(x => x.Attribute.Ordinal == int.MaxValue));
            return selectedProperties.ToArray();
        }

        /// <summary>
        /// XOR of all bytes, so an empty array gives 0; for the bytes of "10", 0x31 ^ 0x30 = 0x01.
        /// </summary>
        public byte CalculateLRC(byte[] bytes)
        {
            byte LRC = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                LRC ^= bytes[i]; // XOR every byte
            }
            return LRC;
        }

        /// <summary>
        /// Leading STX characters are excluded from the checksum, while ETX counts because callers
        /// pass text that already ends with it.
        /// </summary>
        public byte CalculateMessageLRC(string EcrMessage)
        {
            var tmpMsg = EcrMessage.TrimStart(STX);
            return CalculateLRC(Encoding.GetBytes(tmpMsg));
        }

        /// <summary>
        /// Re-encodes the last character into its byte and compares it with the LRC of the rest.
        /// When the static disable flag is set, every frame passes.
        /// </summary>
        public bool VerifyMessageLRC(string EcrMessage)
        {
            if (GetDisbleLRCVerification())
            {
                return true;
            }
            byte LRC = Encoding.GetBytes(EcrMessage.Substring(EcrMessage.Length - 1))[0];
            return CalculateMessageLRC(EcrMessage.Substring(0, EcrMessage.Length - 1)) == LRC;
        }

        /// <summary>
        /// Unsubscribes first so the handler stops firing while the port closes. Close and Dispose
        /// each run in their own try and only log failures. Nulling the field makes a second
        /// Dispose a no-op.
        /// </summary>
        public void Dispose()
        {
            if (_serialPortStream != null)
            {
                _logger?.Invoke(EcrSdkLogLevel.Information, "JaldavanZalsatecSerialDevice.Disconnect()", default, default);
                // Unsubscribe from the events
                _serialPortStream.ErrorReceived -= _serialPortStream_ErrorReceived;
                _serialPortStream.DataReceived -= _serialPortStream_DataReceived;
                try
                {
                    if (_serialPortStream.IsOpen)
                    {
                        _serialPortStream.Close();
                        _logger?.Invoke(EcrSdkLogLevel.Information, "Serial port closed successfully.", default, default);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Invoke(EcrSdkLogLevel.Error, $"Error closing serial port: {ex.ToString()}", default, default);
                }

                try
                {
                    _serialPortStream.Dispose();
                    _logger?.Invoke(EcrSdkLogLevel.Information, "Serial port disposed successfully.", default, default);
                }
                catch (Exception ex)
                {
                    _logger?.Invoke(EcrSdkLogLevel.Error, $"Error disposing serial port: {ex.ToString()}", default, default);
                }
                finally
                {
                    // Ensure the _serialPortStream is set to null
                    _serialPortStream = null;
                }
            }
        }

        /// <summary>
        /// Reads the static flag shared by all instances; null, whether never set or cleared, means
        /// verification stays on.
        /// </summary>
        public static bool GetDisbleLRCVerification()
        {
            return _disableLRCVerification ?? false;
        }

        /// <summary>
        /// Resets the shared flag to null, which reads as false until a constructor sets it again.
        /// </summary>
        public static void ClearCache()
        {
            _disableLRCVerification = null;
        }
    }
}
