/*
 * Turns request objects into framed messages for a payment terminal and parses framed replies back
 * into objects, using reflection over properties marked with EcrFieldAttribute. A frame is STX
 * (optionally twice), the field values with separators, ETX, then an LRC character that XORs the
 * bytes after the leading STX up to and including ETX. Derived classes supply the transport
 * through Open, Disconnect and SendRequest, and SendRequestWithRetry reopens the connection
 * between failed attempts. The wait methods poll the shared _responseQueue and dequeue one reply
 * each; nothing in this class enqueues, so replies have to be added to the queue by other code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;
using System.Threading;
using Lorvodor.Ecr.Payments.Sdk.Models.Devices;
using Lorvodor.Ecr.Payments.Sdk.Models;
using System.IO;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Helpers
{
    /// <summary>
    /// Abstract class for all Zalsatec devices
    /// </summary>
    public abstract class ZalsatecDevice: IDisposable
    {

        /// <summary>
        /// Name of the POS custom configuration entry that GetNumberOfRetries looks up, matched
        /// exactly.
        /// </summary>
        private const string ZalsatecNumberOfRetries = "Zalsatec.NumberOfRetries";

        public const char STX = (char)0x02; //Start of message
        public const char ETX = (char)0x03; //End of message
        public const char EOT = (char)0x04; //End of transaction
        public const char ACK = (char)0x06; //Acknowledge message received
        public const char NAK = (char)0x15; //Non-Acknowledge message received
        /// <summary>
        /// FS is the default field separator in both Serialize and Deserialize;
        /// CustomFieldSeparator replaces it when set.
        /// </summary>
        public const char FS = (char)(0x1C); // Field Separator
        public const char RS = (char)(0x1E); // Record Separator

        // Set to True to send new Zalsatec terminal extra STX character in order to make message length multiple of 4
        public bool SendExtraSTXCharacter = false;
        public char? CustomFieldSeparator = null;
        public char? CustomRecordSeparator = null;

        /// <summary>
        /// Seconds per acknowledge wait window. The constructor overwrites this with 10 in debug
        /// mode and 1 otherwise, so the total wait is 3 s or 30 s with the default
        /// AcknowledgeRetryCount of 3.
        /// </summary>
        public int AcknowledgeTimeout = 1;
        public int AcknowledgeRetryCount = 3;
        public int TransactionResponseTimeout = 130;


        public const int BUFFER_SIZE = 8192;

        /// <summary>
        /// Both wait methods take entries out under a lock on this queue object, so code that
        /// enqueues should lock the same object.
        /// </summary>
        public Queue<DeviceResponse> _responseQueue = new Queue<DeviceResponse>();

        protected PaymentGatewayDeviceConfiguration _configuration;

        public System.Text.Encoding Encoding { get; set; }

        private bool _isDebugMode;
        private EcrSdkLogFactory _logger;
        private IEnumerable<PosCustomConfiguration> _posCustomConfigurations;
        /// <summary>
        /// Static, so the value passed by the most recently constructed device applies to every
        /// instance; null is read as "verification enabled".
        /// </summary>
        private static bool? _disableLRCVerification = null;

        public ZalsatecDevice(PaymentGatewayDeviceConfiguration deviceConfiguration, IEnumerable<PosCustomConfiguration> posCustomConfigurations, bool disableLRCVerification, EcrSdkLogFactory logger, bool isDebugMode = true)
        {
            _configuration = deviceConfiguration;
            _posCustomConfigurations = posCustomConfigurations;

            _isDebugMode = isDebugMode;

            // A single-byte encoding, so each character maps to exactly one byte in the LRC
            // calculation and the LRC byte maps back to one character.
            Encoding = System.Text.Encoding.GetEncoding("iso-8859-2");

            _disableLRCVerification = disableLRCVerification;

            AcknowledgeTimeout = _isDebugMode ? 10 : 1;

            _logger = logger;
        }

        /// <summary>
        /// Makes up to numRetries + 1 calls to SendRequest and returns the first result that does
        /// not throw, together with its errorMessage. With the default of 2 retries there are three
        /// attempts, and the connection is reopened after each of the first two failures.
        /// </summary>
        public object SendRequestWithRetry(object request, out string errorMessage)
        {
            // A missing entry or an entry without DecimalValue falls back to 2; a value of 0 or
            // below allows only one attempt.
            var numRetries = GetNumberOfRetries(_posCustomConfigurations);
            if (numRetries == null)
                numRetries = 2;

            var numRetry = 0;
            do
            {
                try
                {
                    return SendRequest(request, out errorMessage);
                }
                catch(Exception ex)
                {
                    // Once the retries are used up, the last exception is logged and null is
                    // returned instead of being rethrown.
                    if(numRetry >= numRetries)
                    {
                        // Skip reopening port
                        errorMessage = $"ZalsatecDevice.SendRequestWithRetry.Error: {ex.ToString()}";
                        _logger?.Invoke(EcrSdkLogLevel.Error, errorMessage);
                        return null;
                    }

                    numRetry = numRetry + 1;

                    // Retrying...
                    try
                    {
                        _logger?.Invoke(EcrSdkLogLevel.Debug, $"ZalsatecDevice.SendRequestWithRetry.ReopenPort");
                        // Try to reopen port
                        Disconnect();
                        Open();
                    }
                    catch(Exception e)
                    {
                        _logger?.Invoke(EcrSdkLogLevel.Error, $"ZalsatecDevice.SendRequestWithRetry.Error on retry {numRetry}: {e.ToString()}");
                    }
                    continue;
                }
            } while (true);
        }


        /// <summary>
        /// Blocking method until ack from device is received or timeout
        /// </summary>
        /// <returns></returns>
        public DeviceResponse WaitForAcknowledgeResponse()
        {
            _logger?.Invoke(EcrSdkLogLevel.Debug, $"ZalsatecDevice.WaitForAcknowledgeResponse");

            // Waits in up to AcknowledgeRetryCount windows of AcknowledgeTimeout seconds each,
            // polling every 10 ms. Nothing is resent between windows; the extra windows only make
            // the wait longer. Whatever response is queued first is returned without checking
            // whether it is ACK or NAK.
            var currentRetry = 0;
            
            // Pre-increment means a count of 3 runs windows 1, 2 and 3, and a count of 0 returns
            // null straight away.
            while (++currentRetry <= AcknowledgeRetryCount)
            {
                var end = DateTime.Now.AddSeconds(AcknowledgeTimeout);
                bool isAckTimeout = false;
                while (true)
                {
                    lock (_responseQueue)
                    {
                        if (_responseQueue.Count > 0)
                        {
                            break;
                        }
                    }

                    if (end <= DateTime.Now)
                    {
                        isAckTimeout = true;
                        break;
                    }

                    Thread.Sleep(10);
                }
                
                if (!isAckTimeout)
                {
                    lock (_responseQueue)
                    {
                        return _responseQueue.Dequeue();
                    }
                }

                _logger?.Invoke(EcrSdkLogLevel.Debug, $"Ack response timeout {AcknowledgeTimeout}s retry {currentRetry}/{AcknowledgeRetryCount}");            
            }

            _logger?.Invoke(EcrSdkLogLevel.Error, $"Failed to receive ACK/NAK from device. Aborting....");

            return null;
        }

        /// <summary>
        /// Blocking method until transaction process response is obtained or timeout
        /// </summary>
        /// <returns></returns>
        public DeviceResponse WaitForTransactionResponse()
        {
            // A single window of TransactionResponseTimeout seconds (130 by default), polled every
            // 10 ms. Unlike the acknowledge wait, running out of time throws TimeoutException
            // instead of returning null.
            var end = DateTime.Now.AddSeconds(TransactionResponseTimeout);
            bool isAckTimeout = false;
            while (true)
            {
                if (_responseQueue.Count > 0)
                {
                    break;
                }

                if (end <= DateTime.Now)
                {
                    isAckTimeout = true;
                    break;
                }

                Thread.Sleep(10);
            }

            DeviceResponse response;

            if (!isAckTimeout)
            {
                lock (_responseQueue) 
                {
                    response = _responseQueue.Dequeue();
                }                
            }
            else
            {
                _logger?.Invoke(EcrSdkLogLevel.Error, $"Transaction response timeout {TransactionResponseTimeout}s");
                _logger?.Invoke(EcrSdkLogLevel.Error, $"Failed to receive transaction response from device.");
                throw new TimeoutException("Failed to receive transaction response from device.");
            }

            return response;
        }

        /// <summary>
        /// Serializes specified ECR command to string according to Zalsatec ECR request field specifications
        /// </summary>
        /// <param name="ecrTransaction"></param>
        /// <returns></returns>
        public string Serialize(object ecrTransaction)
        {
            // Fields are written in the order given by GetEcrPropertyInfos. A null property value
            // formats as an empty string.
            var requestString = new StringBuilder();
            requestString.Append(STX);

            // See SendExtraSTXCharacter remarks
            if (SendExtraSTXCharacter)
                requestString.Append(STX);

            var type = ecrTransaction.GetType();
            var properties = GetEcrPropertyInfos(type);
            foreach (var ecrMappedPropInfo in properties)
            {
                if (ecrMappedPropInfo.Attribute.Length > 0)
                {
                    // Left padding only lengthens a value, so a value longer than Length is sent
                    // in full. For example, 42 with Length 6 and padding '0' becomes "000042".
                    if (ecrMappedPropInfo.Attribute.PadLeft)
                    {
                        requestString.Append(
                          string.Format("{0}", ecrMappedPropInfo.PropertyInfo.GetValue(ecrTransaction, null)).PadLeft(ecrMappedPropInfo.Attribute.Length, ecrMappedPropInfo.Attribute.LeftPaddingCharacter));
                    }
                    else
                    {
                        requestString.Append(
                            string.Format("{0}", ecrMappedPropInfo.PropertyInfo.GetValue(ecrTransaction, null)));
                    }
                }
                else
                {
                    requestString.Append(
                        string.Format("{0}", ecrMappedPropInfo.PropertyInfo.GetValue(ecrTransaction, null)));
                }

                if (ecrMappedPropInfo.Attribute.UseFieldSeparator)
                {
                    // Writes FieldSeparatorMultiplier copies of the separator; a multiplier of 2
                    // gives two separators in a row.
                    requestString.Append("".PadLeft(ecrMappedPropInfo.Attribute.FieldSeparatorMultiplier, CustomFieldSeparator ?? FS));
                }
            }

            requestString.Append(ETX);

            // The LRC covers the frame built so far, ETX included, and CalculateMessageLRC strips
            // every leading STX, including the extra one. The result byte is turned back into one
            // character with the same encoding.
            requestString.Append(Encoding.GetChars(new[] { CalculateMessageLRC(requestString.ToString()) })[0]);

            return requestString.ToString();
        }

        /// <summary>
        /// Deserializes raw response into ECR object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="ecrTransactionString"></param>
        /// <returns></returns>
        public T Deserialize<T>(string ecrTransactionString, EcrSdkLogFactory logger)
        {
            logger?.Invoke( EcrSdkLogLevel.Debug, $"ZalsatecDevice.Deserialize");
            // T needs a public parameterless constructor. Every mapped property is set to a
            // string, so the PropertyInfo.SetValue call throws ArgumentException for a mapped
            // property of another type.
            var result = Activator.CreateInstance<T>();

            var properties = GetEcrPropertyInfos(typeof(T));

            if (string.IsNullOrEmpty(ecrTransactionString) || ecrTransactionString[0] != STX)
            {
                logger?.Invoke(EcrSdkLogLevel.Error, $"String does not start with STX");
                throw new InvalidDataException($"String does not start with STX");
            }

            // Only one STX is skipped here, even when the sender added an extra STX.
            var actualPosition = 1; // Skip STX char

            
            foreach (var propertyInfo in properties)
            {
                string paramValue = null;

                // Fixed-width fields take Length characters, or the rest of the string if fewer
                // remain, and that rest can include ETX and the LRC. The bounds check counts
                // positions in the untrimmed string but compares them with the length after
                // leading STX characters are trimmed. For "\x02ABCD\x03L" and Length 4, 1 + 4 <=
                // 6, so "ABCD" is taken.
                if (propertyInfo.Attribute.Length > 0 && !propertyInfo.Attribute.UseFieldSeparator)
                {
                    if (actualPosition + propertyInfo.Attribute.Length <= ecrTransactionString.TrimStart(STX).Length)
                    {
                        paramValue = ecrTransactionString.Substring(actualPosition, propertyInfo.Attribute.Length);                        
                    }
                    else
                    {
                        paramValue = ecrTransactionString.Substring(actualPosition);
                    }

                    actualPosition = actualPosition + paramValue.Length;
                }
                else if (propertyInfo.Attribute.UseFieldSeparator)
                {
                    // A field with a separator is read up to the next run of
                    // FieldSeparatorMultiplier separators, and its Length is ignored. If no such
                    // run is found, the property keeps its default value and the position does not
                    // move.
                    var paddingString = "".PadLeft(propertyInfo.Attribute.FieldSeparatorMultiplier, CustomFieldSeparator ?? FS);

                    var paddingStringPosition = ecrTransactionString.IndexOf(paddingString, actualPosition, StringComparison.OrdinalIgnoreCase);
                    if (paddingStringPosition > 0)
                    {
                        paramValue = ecrTransactionString.Substring(actualPosition, paddingStringPosition - actualPosition);
                        actualPosition = actualPosition + paramValue.Length + paddingString.Length;
                    }
                }

                if (paramValue != null)
                {
                    if(_isDebugMode)
                        _logger?.Invoke(EcrSdkLogLevel.Debug, $"{propertyInfo.PropertyInfo.Name}={paramValue}");
                    propertyInfo.PropertyInfo.SetValue(result, paramValue, null);
                }
            }

            // Logs through the logger argument, while the per-field debug lines above use the
            // logger held by the instance.
            logger?.Invoke(EcrSdkLogLevel.Debug, JsonConvert.SerializeObject(result), result);

            return result;
        }

        /// <summary>
        /// Splits the text after each splitChar and keeps splitChar at the end of each message. The
        /// character right after a splitChar is dropped, and any trailing text becomes a final
        /// message. With ETX as splitChar, "\x02AB\x03L\x02CD\x03M" gives "\x02AB\x03" and
        /// "\x02CD\x03", so the LRC characters L and M are discarded.
        /// </summary>
        public static List<string> SplitToMessages(string str, char splitChar)
        {
            var messages = new List<string>();
            string tmp = "";
            char? prevChar = null;

            foreach (char c in str)
            {
                if (prevChar == splitChar)
                {//If last char was split
                }
                else
                {
                    tmp += c.ToString();
                    if (c == splitChar)
                    {
                        messages.Add(tmp);
                        tmp = "";
                    }
                }

                prevChar = c;
            }

            if (tmp != "")
            {
                messages.Add(tmp);
            }

            return messages;
        }

        private EcrPropertyInfo[] GetEcrPropertyInfos(Type ecrTransactionType)
        {
            // One entry is added for each EcrFieldAttribute on each public property.
            var tmp = new List<EcrPropertyInfo>();
            foreach (var propInfo in ecrTransactionType.GetProperties())
            {
                var attributes = propInfo.GetCustomAttributes(true);
                foreach (var attribute in attributes)
                {
                    if (attribute is EcrFieldAttribute)
                    {
                        var ecrMappingAttribute = (EcrFieldAttribute)attribute;
                        if (ecrMappingAttribute != null)
                        {
                            tmp.Add(new EcrPropertyInfo { Attribute = ecrMappingAttribute, PropertyInfo = propInfo });
                        }
                    }
                }
            }

            List<EcrPropertyInfo> requestList = new List<EcrPropertyInfo>();
            // Fields with an explicit Ordinal come first in ascending order. OrderBy is stable, so
            // equal ordinals keep reflection order. Fields with Ordinal int.MaxValue follow in
            // reflection order, which Type.GetProperties does not guarantee to be fixed.
            requestList.InsertRange(
                0,
                tmp
                    .Where(x => x.Attribute.Ordinal < int.MaxValue)
                    .OrderBy(x => x.Attribute.Ordinal)
                    );

            requestList.AddRange(tmp.Where(x => x.Attribute.Ordinal == int.MaxValue));

            return requestList.ToArray();
        }

        /// <summary>
        /// XOR of all bytes, and 0 for an empty array. For example, 0x41 ^ 0x42 = 0x03.
        /// </summary>
        public byte CalculateLRC(byte[] bytes)
        {
            byte resultByte = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                resultByte ^= bytes[i];
            }
            
            return resultByte;
        }

        public byte CalculateMessageLRC(string EcrMessage)
        {

            // TrimStart removes every leading STX, so a second STX added by SendExtraSTXCharacter
            // is left out of the checksum.
            string messageForCalc = EcrMessage.TrimStart(STX);

            //The expected LRC byte(character) of the message shall be calculated by executing an XOR (bitwise exclusive OR) of each and every data byte from the END of the STX, up to and including, the ETX.
            byte resultByte = CalculateLRC(Encoding.GetBytes(messageForCalc));

            return resultByte;
        }

        public bool VerifyMessageLRC(string EcrMessage)
        {
            // Reads the static flag, so the last constructed device decides this for all
            // instances.
            if(GetDisbleLRCVerification())
            {
                _logger?.Invoke(EcrSdkLogLevel.Debug, $"LRC check disabled");
                return true;
            }

            // Treats the last character as the received LRC and recomputes the LRC over everything
            // before it. An empty message makes Substring throw ArgumentOutOfRangeException.
            var receivedMessageLRC = Encoding.GetBytes(EcrMessage.Substring(EcrMessage.Length - 1))[0];
            var calculatedMessageLRC = CalculateMessageLRC(EcrMessage.Substring(0, EcrMessage.Length - 1));
            return calculatedMessageLRC == receivedMessageLRC;
        }

        /// <summary>
        /// Called by SendRequestWithRetry, where any exception counts as a failed attempt.
        /// </summary>
        public abstract object SendRequest(object request, out string errorMessage);

        public abstract void Open();

        public abstract void Disconnect();

        public abstract void Dispose();           

        private int? GetNumberOfRetries(IEnumerable<PosCustomConfiguration> posCustomConfiguration)
        {
            // Takes the first entry whose name matches exactly. The decimal-to-int cast truncates,
            // so 2.9 becomes 2, and a value outside the int range throws OverflowException.
            var numRetries = posCustomConfiguration.FirstOrDefault(x => x.Name == ZalsatecNumberOfRetries);

            int? retryRresult = null;
            if (numRetries != null)
            {
                if (numRetries.DecimalValue != null)
                    retryRresult = (int)numRetries.DecimalValue.Value;
            }

            return retryRresult;
        }

        public static bool GetDisbleLRCVerification()
        {
            // Null, either before any device is constructed or after ClearCache, is read as false,
            // so verification stays on.
            return _disableLRCVerification == null ? false : (bool)_disableLRCVerification;
        }

        public static void ClearCache()
        {
            // Resets the shared flag, so LRC verification is enabled again until the next device
            // is constructed.
            _disableLRCVerification = null;
        }
    }
}
