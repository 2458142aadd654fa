/*
 * The reply document, read from a <GatWriter> root; UID and Amount stay null when their elements
 * are absent.
 */
using System.Xml.Serialization;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Tenzor.Messaging
{
    [XmlRoot("GatWriter")]
    public class GatWriterResponse
    {
        public GatWriterResult Response { get; set; }

        public class GatWriterResult
        {
            public int ErrorCode { get; set; }
            public string ErrorConst { get; set; }
            public string ErrorMessage { get; set; }
            public long? UID { get; set; }
            public int? Amount { get; set; }
        }
    }
}
