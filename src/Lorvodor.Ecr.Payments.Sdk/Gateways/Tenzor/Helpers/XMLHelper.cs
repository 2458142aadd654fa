/*
 * Converts objects to and from XML with XmlSerializer. XmlSerialize writes indented XML with no
 * xsi or xsd declarations on the root. RemoveXmlNullValues works on such text and returns it
 * without any XML declaration, since XDocument.ToString omits one. XmlDeserialize reads text back
 * into T.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Tenzor.Helpers
{
    public static class XMLHelper
    {
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        public static string XmlSerialize(object value, bool omitXmlDeclaration)
        {
            var namespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding the
            // xmlns:xsi and xmlns:xsd attributes to the root.
            namespaces.Add(string.Empty, string.Empty);
            var builder = new StringBuilder();
            // The writer is disposed when the using block ends, which flushes it into the builder
            // before ToString reads the builder.
            using (var writer = XmlWriter.Create(builder, new XmlWriterSettings { OmitXmlDeclaration = omitXmlDeclaration, Indent = true }))
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value, namespaces);
            }
            return builder.ToString();
        }

        /// <summary>Removes the elements written as xsi:nil (values not set) and the namespace declarations they needed.</summary>
        public static string RemoveXmlNullValues(string xml)
        {
            var document = XDocument.Parse(xml);
            // ToList takes a snapshot first, because removing elements while Descendants is being
            // enumerated would change that sequence; for example, <UID xsi:nil="true" /> is
            // removed whole.
            document.Descendants().Where(e => (string)e.Attribute(Xsi + "nil") == "true").ToList().ForEach(e => e.Remove());
            document.Descendants().Attributes().Where(a => a.IsNamespaceDeclaration).ToList().ForEach(a => a.Remove());
            return document.ToString();
        }

        public static T XmlDeserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                // Throws InvalidOperationException when the text does not match T, for example
                // when the root is not the one named by T's XmlRoot.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
