/*
 * The fields of one request; UID, Amount and Ms, when null, are written as xsi:nil elements, and
 * null strings are left out.
 */
using System.Xml.Serialization;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Tenzor.Messaging
{
    public class Request
    {
        public string Id { get; set; }
        public string MID { get; set; }
        [XmlElement(IsNullable = true)]
        public long? UID { get; set; }
        [XmlElement(IsNullable = true)]
        public int? Amount { get; set; }
        [XmlElement(IsNullable = true)]
        public int? Ms { get; set; }
        public string LED { get; set; }
    }
}
