/*
 * Splits BER-TLV data given as hex into a flat list of tag/value pairs. Constructed tags are not
 * descended into; their whole content becomes one value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
    /// <summary>
    /// One BER-TLV data object of EMV data (tag, value) as hex strings.
    /// </summary>
    public class Tlv
    {
        public string HexTag { get; set; }
        public string HexValue { get; set; }
        public string StringValue { get; set; }

        /// <summary>
        /// Parses EMV TLV data given as a hex string into its data objects, in order.
        /// </summary>
        public static List<Tlv> ParseTlv(string hexData)
        {
            // Two hex digits make one byte, and an odd trailing digit is dropped. A non-hex pair
            // makes Convert.ToByte throw.
            var bytes = Enumerable.Range(0, hexData.Length / 2).Select(i => Convert.ToByte(hexData.Substring(i * 2, 2), 16)).ToArray();
            var result = new List<Tlv>();
            int position = 0;
            while (position < bytes.Length)
            {
                int tagStart = position;
                // Low five bits all set mean the tag goes on; following bytes are taken while
                // their top bit is set. Example: 9F 02 gives tag "9F02", and 5A gives "5A".
                if ((bytes[position++] & 0x1F) == 0x1F)
                    while (position < bytes.Length && (bytes[position++] & 0x80) == 0x80) { }
                var hexTag = BitConverter.ToString(bytes, tagStart, position - tagStart).Replace("-", "");

                // A length byte below 0x80 is the length itself; 0x81 or 0x82 say one or two
                // following bytes hold it, e.g. 81 C8 gives 200. Data that ends right after a tag
                // throws here.
                int length = bytes[position++];
                if ((length & 0x80) == 0x80)
                {
                    int lengthBytes = length & 0x7F;
                    length = 0;
                    for (int i = 0; i < lengthBytes; i++)
                        length = (length << 8) | bytes[position++];
                }

                // A length running past the end is cut to the bytes left, so a truncated last
                // object yields a shorter value instead of an exception.
                length = Math.Min(length, bytes.Length - position);
                var value = new byte[length];
                Array.Copy(bytes, position, value, 0, length);
                position += length;

                // StringValue is the value decoded as ASCII, where bytes above 127 become '?'.
                result.Add(new Tlv
                {
                    HexTag = hexTag,
                    HexValue = BitConverter.ToString(value).Replace("-", ""),
                    StringValue = Encoding.ASCII.GetString(value)
                });
            }
            return result;
        }
    }
}
