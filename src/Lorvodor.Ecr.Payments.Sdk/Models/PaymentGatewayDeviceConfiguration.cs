/*
 * Describes one payment device: its device and terminal identifiers, interface and gateway types,
 * cashier name and password, and both serial and TCP connection settings side by side.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class PaymentGatewayDeviceConfiguration
    {
        public string DeviceId { get; set; }

        public int TerminalId { get; set; }

        public PaymentGatewayInterfaceType InterfaceType { get; set; }

        public PaymentGatewayType PaymentGatewayType { get; set; }

        public string Cashier { get; set; }

        public string CashierPassword { get; set; }

        public DeviceSerialConfiguration SerialConfiguration { get; set; }

        public DeviceTcpConfiguration TcpConfiguration { get; set; }
    }
}
