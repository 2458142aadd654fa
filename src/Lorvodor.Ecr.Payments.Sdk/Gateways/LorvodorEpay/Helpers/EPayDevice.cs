/*
 * Base for EPay terminal devices. It turns request objects into the terminal's text format and
 * parses replies back, using reflection over properties marked with EcrFieldAttribute. Each field
 * is written as its identifier plus a value, either fixed-width and left-padded or ended by '|',
 * and the message may be wrapped in STX ... ETX plus a newline. Subclasses supply the transport
 * through SendRequest and Dispose, which the confirm, reject and status-check helpers call.
 * Replies are typed by matching their identifier against EcrResponseIdentifierAttribute on message
 * classes.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Devices;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Helpers
{
    public abstract class EPayDevice : IDisposable
    {
        

        #region Constants
        /// <summary>
        /// STX opens a framed message, ETX closes it, NL follows ETX, and FS separates
        /// variable-length fields.
        /// </summary>
        public const char STX = '\x002';
        public const char ETX = '\x003';
        public const char NL = '\n';
        public const char FS = '|';
        public const int BUFFER_SIZE = 8192;
        #endregion

        protected PaymentGatewayDeviceConfiguration _deviceConfiguration;

        public abstract object SendRequest(object request);
        public abstract void Dispose();

        #region Public methods
        /// <summary>
        /// Sends ConfirmFlag "1"; RejectTransaction sends "0". Both return SendRequest's result
        /// unchanged.
        /// </summary>
        public object ConfirmTransaction(string invoiceNumber, string terminalIdentifier)
        {
            var request = new TransactionConfirmRequest()
            {
                ConfirmFlag = "1",
                InvoiceNumber = invoiceNumber,
                TerminalIdentifier = terminalIdentifier,
            };

            return SendRequest(request);
        }

        public object RejectTransaction(string invoiceNumber, string terminalIdentifier)
        {
            var request = new TransactionConfirmRequest()
            {
                ConfirmFlag = "0",
                InvoiceNumber = invoiceNumber,
                TerminalIdentifier = terminalIdentifier,
            };

            return SendRequest(request);
        }

        /// <summary>
        /// Throws away the response except in one case: an ErrorMessageResponse with EventType
        /// "1001" rejects that invoice, using the configured DeviceId as the terminal identifier.
        /// The reject's own response is ignored.
        /// </summary>
        public void CheckStatus()
        {
            var message = new TerminalStatusCheckRequest(_deviceConfiguration.DeviceId);
            var response = SendRequest(message);
            if (response is ErrorMessageResponse)
            {
                var error = (ErrorMessageResponse)response;
                if (error.EventType == "1001")
                {
                    RejectTransaction(error.InvoiceNumber, _deviceConfiguration.DeviceId);
                }
            }
        }

        /// <summary>
        /// Convert Line identifier from reseived Line to message type 
        /// </summary>
        /// <param name="Identifier">Line identifier</param>
        /// <returns>Line type</returns>
        public Type ResponseIdentifierToType(string Identifier)
        {
            // Scans every type in the assembly on each call, checking the online EPay namespace
            // before the offline one, so the online type wins if both use the same identifier.
            // Only the first EcrResponseIdentifierAttribute on each type is compared; no match
            // returns null.
            Assembly thisAssembly = Assembly.GetAssembly(typeof(EcrFieldAttribute));
            Type[] epayMessageTypes = thisAssembly.GetTypes().Where(t => t.Namespace == "Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging").ToArray();
            Type[] epayOfflineMessageTypes = thisAssembly.GetTypes().Where(t => t.Namespace == "Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless.Messaging").ToArray();

            List<Type> allMessageTypes = new List<Type>();
            allMessageTypes.AddRange(epayMessageTypes);
            allMessageTypes.AddRange(epayOfflineMessageTypes);
            
            foreach (Type messageType in allMessageTypes)
            {
                var attributes = messageType.GetCustomAttributes(typeof(EcrResponseIdentifierAttribute), false);
                if(attributes.Length > 0 && ((EcrResponseIdentifierAttribute)attributes[0]).Identifier == Identifier)
                {
                    return messageType;
                }
            }

            return null;
        }

        /// <summary>
        /// Parse buffer and extract all messages
        /// </summary>
        /// <param name="str">buffer data</param>
        /// <param name="splitChar">Character identifying the end of the message</param>
        /// <returns>Returns a list of all messages found in the buffer.</returns>
        public static List<string> SplitToMessages(string str, Char splitChar)
        {
            // Each message keeps its trailing splitChar, and newlines are dropped everywhere. Text
            // left over without a splitChar becomes a last, unterminated entry. Example with ETX:
            // "A", ETX, "\n", "B" gives ["A"+ETX, "B"]; an empty string gives an empty list.
            List<string> returnValue = new List<string>();
            string buffer = "";

            foreach (char c in str)
            {
                if (c != NL)
                {
                    buffer += c;
                    if (c == splitChar)
                    {
                        returnValue.Add(buffer);
                        buffer = "";
                    }
                }
            }
            if (buffer != "")
            {
                returnValue.Add(buffer);
            }
            return returnValue;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Serializes TL.NET message to string that can be send to EPay/ECR
        /// </summary>
        /// <param name="request">TL.NET message</param>
        /// <returns>EPAY serialized message</returns>
        protected string Serialize(object request, bool ignoreControlChars = false)
        {
            // Fields are written in GetEcrPropertyInfos order, identifier first, then the value,
            // with null written as empty. Example: "A" with value "12", Length 4, pad '0' and a
            // separator, then "B" with "x" and a separator, gives "A0012|Bx|", trimmed to
            // "A0012|Bx".
            StringBuilder stringBuilder = new StringBuilder();
            if(!ignoreControlChars)
            {
                stringBuilder.Append(STX);
            }

            var propertyInfos = GetEcrPropertyInfos(request.GetType());
            foreach (EcrPropertyInfo propertyInfo in propertyInfos)
            {
                object fieldValue = propertyInfo.PropertyInfo.GetValue(request, null);
                
                stringBuilder.Append(propertyInfo.Attribute.Identifier);

                string sValue = null;
                sValue = (fieldValue == null ? "" : fieldValue.ToString());

                if (propertyInfo.Attribute.Length > 0)
                {
                    // PadLeft only widens, so a value longer than Length is written in full.
                    sValue = sValue.PadLeft(propertyInfo.Attribute.Length, propertyInfo.Attribute.LeftPaddingCharacter);
                }

                stringBuilder.Append(sValue);

                if (propertyInfo.Attribute.UseFieldSeparator)
                {
                    stringBuilder.Append(FS);
                }
            }

            // Removes the last character, which is the trailing FS when the last field is written
            // with a separator.
            stringBuilder.Remove(stringBuilder.Length - 1, 1);

            if(!ignoreControlChars)
            { 
                stringBuilder.Append(ETX);
                stringBuilder.Append(NL);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Collects public properties that carry EcrFieldAttribute, inherited ones included. Fields
        /// with an Ordinal below int.MaxValue come first, in ascending order; those at int.MaxValue
        /// follow in reflection order. Serialize and Deserialize both depend on this order matching
        /// the order of fields on the wire.
        /// </summary>
        private EcrPropertyInfo[] GetEcrPropertyInfos(Type ecrTransactionType)
        {
            List<EcrPropertyInfo> fieldInfos = new List<EcrPropertyInfo>();

            foreach (PropertyInfo propertyInfo in ecrTransactionType.GetProperties())
            {
                foreach(Attribute attribute in propertyInfo.GetCustomAttributes(true))
                {
                    if (attribute is EcrFieldAttribute)
                    {
                        EcrFieldAttribute ecrFieldAttribute = (EcrFieldAttribute)attribute;
                        if (ecrFieldAttribute != null)
                        {
                            fieldInfos.Add(new EcrPropertyInfo()
                            {
                                Attribute = ecrFieldAttribute,
                                PropertyInfo = propertyInfo
                            });
                        }
                    }
                }
            }
            List<EcrPropertyInfo> returnValue = new List<EcrPropertyInfo>();
            returnValue.InsertRange(0, fieldInfos.Where(x => x.Attribute.Ordinal < int.MaxValue).OrderBy(x => x.Attribute.Ordinal));
            returnValue.AddRange(fieldInfos.Where(x => x.Attribute.Ordinal == int.MaxValue));
            
            return returnValue.ToArray();
        }

        /// <summary>
        /// Parses EPay message string and tries to find all specified identifiers that are defined in TL.NET message (this)
        /// </summary>
        /// <param name="ECRMessage">String message</param>
        protected T Deserialize<T>(string ECRMessage)
        {
            // Keeps ignoreControlChars false, so the message must carry STX/ETX framing.
            return (T)Deserialize(typeof(T), ECRMessage);
           
        }

        /// <summary>
        /// Creates the instance through its parameterless constructor, then walks a cursor through
        /// the message, assigning each field's text as a string, so the target properties must
        /// accept strings.
        /// </summary>
        protected object Deserialize(Type type, string ECRMessage, bool ignoreControlChars = false)
        {
            object returnValue = Activator.CreateInstance(type);

            EcrPropertyInfo[] propertyInfos = GetEcrPropertyInfos(type);

            if(!ignoreControlChars)
            { 
                // Rejects a message without STX/ETX framing, then strips both before parsing.
                if (String.IsNullOrEmpty(ECRMessage) || ECRMessage[0] != STX || ECRMessage[ECRMessage.Length -1] != ETX)
                {
                    throw new InvalidDataException("String does not start with STX or end with ETX.");
                }

                ECRMessage = ECRMessage.Substring(1, ECRMessage.Length - 2);
            }

            int currentIndex = 0;
            foreach(EcrPropertyInfo propertyInfo in propertyInfos)
            {
                string ecrFieldValue = null;
                // Fixed-width field: takes exactly Length characters at the cursor; if fewer
                // remain, Substring throws.
                if (propertyInfo.Attribute.Length > 0)
                {
                    ecrFieldValue = ECRMessage.Substring(currentIndex, propertyInfo.Attribute.Length);
                    currentIndex += ecrFieldValue.Length;
                }
                else if (propertyInfo.Attribute.Length == 0)
                {
                    // Variable field: the value follows "|"+identifier and runs to the next FS, an
                    // ETX or the end. For the first field only its identifier is skipped. Example
                    // "A12|Bxyz|C7": A reads "12" from index 1; B finds "|B" at 3 and reads "xyz";
                    // C finds "|C" at 8 and reads "7".
                    string expectedIdentifier = FS + propertyInfo.Attribute.Identifier;
                    int fieldIndex = currentIndex;
                    
                    if (propertyInfo != propertyInfos[0])
                    {
                        fieldIndex = ECRMessage.IndexOf(expectedIdentifier, currentIndex);
                    }
                    
                    // If the ETX is also absent, fieldIndex stays -1, the field is skipped and the
                    // cursor does not move.
                    if (fieldIndex == -1)
                    {
                        fieldIndex = ECRMessage.IndexOf(ETX, currentIndex);
                    }

                    if (fieldIndex >= currentIndex)
                    {
                        fieldIndex = fieldIndex + (propertyInfo == propertyInfos[0] ? expectedIdentifier.Length - 1 : expectedIdentifier.Length);

                        int end = ECRMessage.IndexOf(FS, fieldIndex);
                        if (end > 0)
                        {
                            ecrFieldValue = ECRMessage.Substring(fieldIndex, end - fieldIndex);
                        }
                        else
                        {
                            end = ECRMessage.IndexOf(ETX.ToString(), fieldIndex);
                            if (end < 0)
                            {
                                end = ECRMessage.Length;
                            }
                            if (end > 0)
                            {
                                ecrFieldValue = ECRMessage.Substring(fieldIndex, end - fieldIndex);
                            }
                        }
                        
                        // The cursor goes to the start of this value, but the next search still
                        // lands after it, because the value stops at the next FS.
                        currentIndex = fieldIndex;
                    }
                }

                // Null means the field was not found, so the property keeps its default.
                if (ecrFieldValue != null)
                {
                    propertyInfo.PropertyInfo.SetValue(returnValue, ecrFieldValue, null);
                }
            }

            return returnValue;
        }
        #endregion
    }
}
