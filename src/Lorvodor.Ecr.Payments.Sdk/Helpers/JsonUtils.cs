/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, using UTF-8 bytes in
 * both directions. The contract comes from the type argument T, not the runtime type of the
 * object.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
    public class JsonUtils
    {
        public static string JsonSerializer<T>(T t)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            MemoryStream ms = new MemoryStream();
            ser.WriteObject(ms, t);
            // ToArray returns only the bytes written, not the stream's spare buffer, so no
            // trailing zeros get decoded.
            string jsonString = Encoding.UTF8.GetString(ms.ToArray());
            ms.Close();
            return jsonString;
        }
        public static T JsonDeserialize<T>(string jsonString)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
            return (T)ser.ReadObject(stream);
        }
    }
}
