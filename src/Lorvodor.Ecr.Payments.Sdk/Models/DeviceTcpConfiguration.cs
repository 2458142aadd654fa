/*
 * Holds the IP address and optional port for reaching a device over TCP; the parameterless
 * constructor leaves both unset.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class DeviceTcpConfiguration
    {
        public DeviceTcpConfiguration()
        {
        }

        public DeviceTcpConfiguration(string ipAddress, int? ipPort)
        {
            IpAddress = ipAddress;
            IpPort = ipPort;
        }

        public string IpAddress { get; set; }

        public int? IpPort { get; set; }
    }
}
