/*
 * Drives a card terminal on a serial port at 9600 baud, 8 data bits, no parity and one stop bit.
 * SendRequest turns an object into field text through its [EcrField] attributes and frames it. It
 * resends the frame until the terminal answers ACK, then waits for one reply frame, ACKs a good
 * one, NAKs a damaged one and parses the text into T. Open must be called before SendRequest.
 * Serialize and Deserialize take their field order from the same GetEcrPropertyInfos, so both read
 * the same layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Models.Devices;
using RJCP.IO.Ports;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
    /// <summary>
    /// ECR terminal on a serial port: STX message ETX LRC, answered by ACK/NAK. The message is the [EcrField] header fields
    /// of fixed length, then each identified field as identifier + value + FS; a field made of subfields holds
    /// subfield identifier + value parts separated by RS.
    /// </summary>
    public class GenericSerialEcr : IDisposable
    {
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;
        public const char FS = (char)0x1C;
        public const char RS = (char)0x1E;

        /// <summary>
        /// Frame and ReadMessage use this to turn text into bytes and back. The LRC is computed
        /// over the encoded bytes, so changing the encoding changes the checksum.
        /// </summary>
        public Encoding Encoding { get; set; } = Encoding.GetEncoding("iso-8859-2");

        /// <summary>
        /// The number of times the frame is sent while waiting for ACK; with 3, the fourth pass of
        /// the loop returns null without sending.
        /// </summary>
        public int AcknowledgeRetryCount = 3;

        /// <summary>
        /// Seconds allowed for the reply after ACK; one deadline covers every NAK-and-reread round.
        /// </summary>
        public int TransactionResponseTimeout = 130;

        /// <summary>
        /// Seconds to wait for ACK and for each byte inside a reply: 10 in debug mode, otherwise 1.
        /// </summary>
        private readonly int _acknowledgeTimeout;

        private SerialPortStream _serialPortStream;

        public GenericSerialEcr(int comPort, bool isDebugMode)
        {
            // On Windows, the \\.\ device prefix lets port numbers above 9 be opened as well.
            _serialPortStream = new SerialPortStream(string.Format(@"\\.\COM{0}", comPort), 9600, 8, Parity.None, StopBits.One);
            _acknowledgeTimeout = isDebugMode ? 10 : 1;
        }

        public void Open()
        {
            _serialPortStream.Encoding = Encoding;
            _serialPortStream.Open();
        }

        /// <summary>
        /// Returns null and sets errorMessage when no ACK comes after AcknowledgeRetryCount sends.
        /// A TimeoutException from ReadMessage passes out of this method when no reply starts
        /// before the deadline.
        /// </summary>
        public T SendRequest<T>(object request, out string errorMessage) where T : class, new()
        {
            errorMessage = null;
            var rawRequest = Frame(Serialize(request));

            var retryCount = 0;
            while (true)
            {
                // retryCount becomes 1, 2 and 3 on the sending passes and 4 on the pass that gives
                // up, so the frame goes out exactly AcknowledgeRetryCount times. A NAK, any other
                // byte or silence all count as a failed try.
                if (++retryCount > AcknowledgeRetryCount)
                {
                    errorMessage = "POS Terminal nije vratio odgovor. Transakcija je otkazana";
                    return null;
                }

                _serialPortStream.Write(rawRequest, 0, rawRequest.Length);
                _serialPortStream.Flush();
                if (ReadByte(_acknowledgeTimeout) == ACK)
                {
                    break;
                }
            }

            var timeout = DateTime.Now.AddSeconds(TransactionResponseTimeout);
            while (true)
            {
                var message = ReadMessage(timeout);
                if (message != null)
                {
                    // ACK only after a frame whose LRC matched. A NAK keeps the loop reading with
                    // the same deadline.
                    _serialPortStream.Write(new[] { ACK }, 0, 1);
                    return Deserialize<T>(message);
                }

                _serialPortStream.Write(new[] { NAK }, 0, 1);
            }
        }

        /// <summary> Reads one STX..ETX LRC message; returns the text between STX and ETX, or null when the LRC does not match. </summary>
        private string ReadMessage(DateTime timeout)
        {
            int b;
            do
            {
                // The wait is recomputed for each byte and kept at 1 second or more; for example,
                // 0.4 s left still waits 1 s, since a truncated 0 would set a zero ReadTimeout.
                // Bytes other than STX, such as a stray ACK, are skipped.
                b = ReadByte((int)Math.Max(1, (timeout - DateTime.Now).TotalSeconds));
                // A read that times out throws only once the deadline has passed; before that, the
                // loop keeps waiting for STX.
                if (b < 0 && timeout <= DateTime.Now)
                {
                    throw new TimeoutException("Failed to receive transaction response from device.");
                }
            } while (b != STX);

            var body = new List<byte>();
            // Each body byte must arrive within _acknowledgeTimeout; a gap returns null, which
            // makes SendRequest answer NAK.
            while ((b = ReadByte(_acknowledgeTimeout)) != ETX)
            {
                if (b < 0)
                {
                    return null;
                }
                body.Add((byte)b);
            }
            // ETX is added because the LRC covers it; GetString below leaves it out again through
            // Count - 1.
            body.Add(ETX);

            // If the LRC byte times out, -1 never equals a byte value, so the message is treated
            // as damaged.
            var lrc = ReadByte(_acknowledgeTimeout);
            if (lrc != CalculateLRC(body))
            {
                return null;
            }
            return Encoding.GetString(body.ToArray(), 0, body.Count - 1);
        }

        /// <summary>
        /// Returns the byte as 0 to 255, or -1 when nothing arrives in time. ReadTimeout is set on
        /// every call because the callers pass different waits, and it is converted from seconds to
        /// milliseconds.
        /// </summary>
        private int ReadByte(int timeoutSeconds)
        {
            _serialPortStream.ReadTimeout = timeoutSeconds * 1000;
            var buffer = new byte[1];
            try
            {
                return _serialPortStream.Read(buffer, 0, 1) == 1 ? buffer[0] : -1;
            }
            catch (TimeoutException)
            {
                return -1;
            }
        }

        private byte[] Frame(string message)
        {
            // The LRC covers the message bytes and ETX but not STX; for example, "A" (0x41) gives
            // the body 41 03, LRC 0x42, and the frame 02 41 03 42.
            var body = Encoding.GetBytes(message).Concat(new[] { ETX }).ToList();
            return new[] { STX }.Concat(body).Concat(new[] { CalculateLRC(body) }).ToArray();
        }

        /// <summary> XOR of the bytes after STX up to and including ETX </summary>
        public static byte CalculateLRC(IEnumerable<byte> bytes)
        {
            // XOR does not depend on byte order; an empty sequence gives 0.
            byte lrc = 0;
            foreach (var b in bytes)
            {
                lrc ^= b;
            }
            return lrc;
        }

        #region Serialize & Deserialize

        public static string Serialize(object ecrTransaction)
        {
            var result = new StringBuilder();
            var properties = GetEcrPropertyInfos(ecrTransaction.GetType());

            foreach (var p in properties.Where(x => x.Attribute.Identifier == null))
            {
                // A null property formats as an empty string; values are formatted with the
                // current culture.
                var value = string.Format("{0}", p.PropertyInfo.GetValue(ecrTransaction, null));
                if (p.Attribute.Length > 0)
                {
                    // PadLeft never cuts a value: with Length 4 and '0', "12" becomes "0012", but
                    // "12345" stays five characters and shifts every later field. An unset padding
                    // character means a space.
                    value = value.PadLeft(p.Attribute.Length, p.Attribute.LeftPaddingCharacter == default(char) ? ' ' : p.Attribute.LeftPaddingCharacter);
                }
                result.Append(value);
                if (p.Attribute.UseFieldSeparator)
                {
                    // Writes FieldSeparatorMultiplier FS characters; with 2, two FS; with 0, none.
                    result.Append(string.Empty.PadLeft(p.Attribute.FieldSeparatorMultiplier, FS));
                }
            }

            // Properties that share an Identifier form one field, in order of first appearance.
            // Empty values are dropped, and a field whose values are all empty is left out
            // entirely.
            foreach (var field in properties.Where(x => x.Attribute.Identifier != null).GroupBy(x => x.Attribute.Identifier))
            {
                // For example, identifier "A" with subfields "1"="x" and "2"="y" gives "A1x" RS
                // "2y" followed by FS.
                var value = string.Join(RS.ToString(), field.Select(p => new { p, v = string.Format("{0}", p.PropertyInfo.GetValue(ecrTransaction, null)) })
                    .Where(x => x.v.Length > 0)
                    .Select(x => x.p.Attribute.Subfield ? x.p.Attribute.SubfieldIdentifier + x.v : x.v));
                if (value.Length > 0)
                {
                    result.Append(field.Key).Append(value).Append(FS);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Every value is set as a string, so each [EcrField] property of T must be a string; any
        /// other type makes SetValue throw ArgumentException.
        /// </summary>
        public static T Deserialize<T>(string ecrTransactionString) where T : new()
        {
            var result = new T();
            var properties = GetEcrPropertyInfos(typeof(T));

            var readingPosition = 0;
            foreach (var p in properties.Where(x => x.Attribute.Identifier == null))
            {
                string fieldValue;
                if (!p.Attribute.UseFieldSeparator)
                {
                    // Takes up to Length characters, or what is left near the end, possibly
                    // nothing. Padding is kept, so "0012" stays "0012".
                    fieldValue = ecrTransactionString.Substring(readingPosition, Math.Min(p.Attribute.Length, ecrTransactionString.Length - readingPosition));
                    readingPosition += fieldValue.Length;
                }
                else
                {
                    var fieldSeparator = string.Empty.PadLeft(p.Attribute.FieldSeparatorMultiplier, FS);
                    // Without the separator, the field runs to the end of the text.
                    var end = ecrTransactionString.IndexOf(fieldSeparator, readingPosition, StringComparison.Ordinal);
                    if (end < 0)
                    {
                        end = ecrTransactionString.Length;
                    }
                    fieldValue = ecrTransactionString.Substring(readingPosition, end - readingPosition);
                    // Math.Min keeps the position within the text, so Substring(readingPosition)
                    // below cannot throw.
                    readingPosition = Math.Min(ecrTransactionString.Length, end + fieldSeparator.Length);
                }
                p.PropertyInfo.SetValue(result, fieldValue, null);
            }

            var identified = properties.Where(x => x.Attribute.Identifier != null).ToArray();
            foreach (var field in ecrTransactionString.Substring(readingPosition).Split(FS).Where(x => x.Length > 0))
            {
                // Matches on the identifier prefix. When one identifier starts another, as "A" and
                // "AB" both match "ABx", the first property in order decides.
                var matching = identified.Where(x => field.StartsWith(x.Attribute.Identifier, StringComparison.Ordinal)).ToArray();
                if (matching.Length == 0)
                {
                    // Fields with an unknown identifier are skipped.
                    continue;
                }
                var value = field.Substring(matching[0].Attribute.Identifier.Length);
                if (!matching[0].Attribute.Subfield)
                {
                    matching[0].PropertyInfo.SetValue(result, value, null);
                    continue;
                }
                foreach (var subfield in value.Split(RS).Where(x => x.Length > 0))
                {
                    // A subfield whose identifier matches no property is ignored.
                    var p = matching.FirstOrDefault(x => subfield.StartsWith(x.Attribute.SubfieldIdentifier, StringComparison.Ordinal));
                    p?.PropertyInfo.SetValue(result, subfield.Substring(p.Attribute.SubfieldIdentifier.Length), null);
                }
            }

            return result;
        }

        /// <summary>
        /// Lists one entry per [EcrField] attribute, so a property with two attributes appears
        /// twice. Entries with a set Ordinal come first in ascending order, and OrderBy keeps equal
        /// ordinals in reflection order. Entries with int.MaxValue follow in the order
        /// GetProperties gives, which .NET does not guarantee.
        /// </summary>
        private static EcrPropertyInfo[] GetEcrPropertyInfos(Type ecrTransactionType)
        {
            var publicProperties = ecrTransactionType.GetProperties()
                .SelectMany(pi => pi.GetCustomAttributes(typeof(EcrFieldAttribute), true).Cast<EcrFieldAttribute>()
                    .Select(a => new EcrPropertyInfo { Attribute = a, PropertyInfo = pi }))
                .ToList();

            var orderedProperties = new List<EcrPropertyInfo>();
            orderedProperties.AddRange(publicProperties.Where(x => x.Attribute.Ordinal < int.MaxValue).OrderBy(x => x.Attribute.Ordinal));
            orderedProperties.AddRange(publicProperties.Where(x => x.Attribute.Ordinal == int.MaxValue));
            return orderedProperties.ToArray();
        }

        #endregion

        /// <summary>
        /// The port is set to null, so a second Dispose does nothing and this instance cannot be
        /// opened again.
        /// </summary>
        public void Dispose()
        {
            if (_serialPortStream != null)
            {
                if (_serialPortStream.IsOpen)
                {
                    _serialPortStream.Close();
                }
                _serialPortStream.Dispose();
                _serialPortStream = null;
            }
        }
    }
}
