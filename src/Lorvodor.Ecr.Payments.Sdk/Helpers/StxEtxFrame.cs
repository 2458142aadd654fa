namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
    /// <summary>
    /// The serial card terminals' answers: ACK or NAK, then a frame STX ... ETX LRC, possibly in one read.
    /// </summary>
    internal static class StxEtxFrame
    {
        private const char ETX = (char)0x03;
        private const char ACK = (char)0x06;
        private const char NAK = (char)0x15;

        /// <summary>
        /// Whether what has been read ends an answer: an ACK or NAK alone, or a frame that ends with ETX and its LRC.
        /// </summary>
        public static bool IsComplete(string data)
        {
            var message = data.TrimStart(ACK, NAK);
            // The last character is the LRC, so a frame is complete when ETX is second to last. A
            // buffer holding only ACK or NAK is also complete.
            return message.Length == 0 || message.Length > 1 && message[message.Length - 2] == ETX;
        }
    }
}
