/*
 * The request document: a <GatWriter> root holding one <Request> element.
 */
using System.Xml.Serialization;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Tenzor.Messaging
{
    [XmlRoot("GatWriter")]
    public class GatWriterRequest
    {
        public Request Request { get; set; }
    }
}
